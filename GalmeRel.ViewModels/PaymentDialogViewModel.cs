/*
 * Records, edits and deletes the payments of one issued or received invoice inside a dialog. The
 * host sets InvoiceId and IsIssued and calls InitializeAsync. That method loads the invoice number
 * and total, then calls LoadPaymentsAsync to fill the list and the paid and remaining sums, and
 * pre-fills Amount. Confirm runs RecordPaymentCommand. That command updates the payment in
 * EditingPaymentId if one is set, otherwise it records a new one, and it sets DialogResult to true
 * only on success. EditPayment moves the selected payment into the form. DeletePaymentAsync
 * removes it and reloads the list and sums.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// Jedna platba v seznamu — společný tvar pro platby vydaných i přijatých faktur.
/// </summary>
public record PlatbaRadek(int Id, DateTime? DatumZaplaceni, decimal Zaplaceno, string? Poznamka);

/// <summary>
/// Dialog „Zapsat platbu" k jedné vydané nebo přijaté faktuře: zápis platby, seznam plateb,
/// jejich úprava a mazání. Hostitel nastaví InvoiceId a IsIssued, zavolá InitializeAsync
/// a dialog zavře, jakmile DialogResult není null.
/// </summary>
public partial class PaymentDialogViewModel : DialogViewModelBase
{
    private readonly IInvoiceService _invoiceService;
    private readonly IPaymentService _paymentService;

    /// <summary>
    /// Must be set before InitializeAsync. Every service call in the dialog uses it.
    /// </summary>
    public int InvoiceId { get; set; }
    public bool IsIssued { get; set; }

    public ObservableCollection<PlatbaRadek> Payments { get; } = new();

    [ObservableProperty] private string _cisloFaktury = string.Empty;
    /// <summary>
    /// The invoice total with VAT. It is 0 when the invoice is not found.
    /// </summary>
    [ObservableProperty] private decimal _castkaCelkem;
    [ObservableProperty] private decimal _celkemZaplaceno;
    [ObservableProperty] private decimal _zbyvaZaplatit;

    /// <summary>
    /// The form amount. It is pre-filled with ZbyvaZaplatit after loading and after a deletion.
    /// </summary>
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private DateTime _paymentDate = DateTime.Today;
    [ObservableProperty] private string? _poznamka;
    [ObservableProperty] private PlatbaRadek? _selectedPayment;

    /// <summary>
    /// Null = Confirm zapisuje novou platbu; hodnota = Confirm upravuje tuto platbu (jen vydané).
    /// </summary>
    [ObservableProperty] private int? _editingPaymentId;

    public PaymentDialogViewModel(IInvoiceService invoiceService, IPaymentService paymentService)
    {
        _invoiceService = invoiceService;
        _paymentService = paymentService;
    }

    public override async Task InitializeAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            if (IsIssued)
            {
                var f = await _invoiceService.GetIssuedInvoiceByIdAsync(InvoiceId);
                // A missing invoice gives an empty number and a total of 0 instead of an error.
                // ZbyvaZaplatit then becomes max(0, 0 − paid) = 0.
                CisloFaktury = f?.CisloFaktury ?? string.Empty;
                CastkaCelkem = f?.CenaCelSDph ?? 0;
            }
            else
            {
                var f = await _invoiceService.GetReceivedInvoiceByIdAsync(InvoiceId);
                CisloFaktury = f?.CisloFaktury ?? string.Empty;
                CastkaCelkem = f?.CenaCelSDph ?? 0;
            }
            await LoadPaymentsAsync();
            // Nová platba předvyplní zbytek k úhradě.
            Amount = ZbyvaZaplatit;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při načítání: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadPaymentsAsync()
    {
        var rows = IsIssued
            ? (await _paymentService.GetIssuedPaymentsAsync(InvoiceId))
                .Select(p => new PlatbaRadek(p.Id, p.DatumZaplaceni, p.Zaplaceno, p.Poznamka))
            : (await _paymentService.GetReceivedPaymentsAsync(InvoiceId))
                .Select(p => new PlatbaRadek(p.Id, p.DatumZaplaceni, p.Zaplaceno, p.Poznamka));
        Payments.Clear();
        foreach (var r in rows)
            Payments.Add(r);
        // The paid sum comes from the service, not from adding up the Payments list.
        CelkemZaplaceno = await _paymentService.GetTotalPaidAsync(InvoiceId, IsIssued);
        // Clamped at zero for overpaid invoices. A total of 1000 with 300 paid leaves 700. With
        // 1200 paid it leaves 0, not −200.
        ZbyvaZaplatit = Math.Max(0, CastkaCelkem - CelkemZaplaceno);
    }

    /// <summary>
    /// Confirm spouští RecordPaymentCommand, aby se na zápis dalo počkat (ExecutionTask).
    /// </summary>
    protected override void Confirm() => RecordPaymentCommand.Execute(null);

    [RelayCommand]
    private async Task RecordPaymentAsync()
    {
        // Zero or negative amounts are refused before any service call, and EditingPaymentId is
        // left as it was.
        if (Amount <= 0)
        {
            ErrorMessage = "Částka platby musí být větší než nula.";
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // Edit mode is checked first. EditPayment sets EditingPaymentId only for issued
            // invoices, so UpdateIssuedPaymentAsync only receives ids of payments on issued
            // invoices.
            if (EditingPaymentId is int id)
                await _paymentService.UpdateIssuedPaymentAsync(id, Amount, PaymentDate, Poznamka);
            else if (IsIssued)
                // Zápis platby vydané faktury ji zároveň zařadí k odeslání do EET.
                await _paymentService.RecordIssuedPaymentAsync(InvoiceId, Amount, PaymentDate);
            else
                await _paymentService.RecordReceivedPaymentAsync(InvoiceId, Amount, PaymentDate);
            // Set only after a successful save. On failure the dialog stays open and shows the
            // error.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při ukládání platby: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void EditPayment()
    {
        if (SelectedPayment is null)
        {
            ShowToast("Vyberte platbu.");
            return;
        }
        // IPaymentService umí upravit jen platbu vydané faktury.
        if (!IsIssued)
        {
            ShowToast("Platbu přijaté faktury nelze upravit — smažte ji a zapište znovu.");
            return;
        }

        // Switches Confirm into update mode and fills the form from the selected row. A payment
        // without a date gets today's date.
        EditingPaymentId = SelectedPayment.Id;
        Amount = SelectedPayment.Zaplaceno;
        PaymentDate = SelectedPayment.DatumZaplaceni ?? DateTime.Today;
        Poznamka = SelectedPayment.Poznamka;
    }

    [RelayCommand]
    private async Task DeletePaymentAsync()
    {
        if (SelectedPayment is null)
        {
            ShowToast("Vyberte platbu.");
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            if (IsIssued)
                await _paymentService.DeleteIssuedPaymentAsync(SelectedPayment.Id);
            else
                await _paymentService.DeleteReceivedPaymentAsync(SelectedPayment.Id);
            // Leaves edit mode so that the next Confirm records a new payment and does not try to
            // update one that may just have been deleted.
            EditingPaymentId = null;
            await LoadPaymentsAsync();
            // Set after the reload so the pre-filled amount reflects the payment just removed.
            Amount = ZbyvaZaplatit;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při mazání platby: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
