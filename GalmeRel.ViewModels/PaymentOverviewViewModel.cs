/*
 * Shows issued or received invoices with their paid and remaining amounts, filtered by payment
 * status and by invoice-number search, and paged in memory. A change to IsIssued or Filtr resets
 * paging to the first page and reloads. SearchText takes effect on the next LoadCommand. Selecting
 * an invoice loads its payments into Payments. OpenPaymentDialogAsync creates and initialises a
 * fresh PaymentDialogViewModel and exposes it through PaymentDialog. When the dialog sets
 * DialogResult, the property is cleared again and the list reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// „Přehled plateb": faktury s uhrazenou a zbývající částkou, filtr nezaplacených
/// a faktur po splatnosti, otevření dialogu platby k vybrané faktuře.
/// </summary>
public partial class PaymentOverviewViewModel : ViewModelBase
{
    /// <summary>
    /// These strings are both the labels shown to the user and the cases matched in LoadAsync, so
    /// changing a label changes the filtering.
    /// </summary>
    public const string FiltrVse = "Vše";
    public const string FiltrNezaplacene = "Nezaplacené";
    public const string FiltrPoSplatnosti = "Po splatnosti";

    private readonly IInvoiceService _invoiceService;
    private readonly IPaymentService _paymentService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Called on every open, so each dialog starts with its own state.
    /// </summary>
    private readonly Func<PaymentDialogViewModel> _paymentDialogFactory;

    public PaginationViewModel Paging { get; }

    public IReadOnlyList<string> Filtry { get; } = [FiltrVse, FiltrNezaplacene, FiltrPoSplatnosti];

    public ObservableCollection<DokladRadek> Invoices { get; } = new();

    /// <summary>Platby vybrané faktury.</summary>
    public ObservableCollection<PlatbaRadek> Payments { get; } = new();

    /// <summary>true = vydané faktury, false = přijaté.</summary>
    [ObservableProperty] private bool _isIssued = true;
    [ObservableProperty] private string _filtr = FiltrVse;
    [ObservableProperty] private string? _searchText;
    [ObservableProperty] private DokladRadek? _selectedInvoice;
    [ObservableProperty] private PaymentDialogViewModel? _paymentDialog;

    public PaymentOverviewViewModel(
        IInvoiceService invoiceService,
        IPaymentService paymentService,
        ISettingsService settingsService,
        Func<PaymentDialogViewModel> paymentDialogFactory)
    {
        _invoiceService = invoiceService;
        _paymentService = paymentService;
        _settingsService = settingsService;
        _paymentDialogFactory = paymentDialogFactory;

        // The pager calls LoadAsync when the page changes. The size 50 applies until
        // InitializeAsync reads the settings.
        Paging = new PaginationViewModel(LoadAsync, 50);
    }

    public override async Task InitializeAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        // Missing settings fall back to 50 rows per page.
        Paging.PageSize = settings?.VychoziPocetZaznamu ?? 50;
        await LoadAsync();
    }

    partial void OnIsIssuedChanged(bool value) => Reload();
    partial void OnFiltrChanged(string value) => Reload();

    private void Reload()
    {
        // Reset first so that a narrower filter is not shown at an old page number beyond its last
        // page.
        Paging.ResetToFirstPage();
        LoadCommand.Execute(null);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // Only the invoice number is filtered by the service. The payment-status filter is
            // applied in memory below.
            var filter = new InvoiceFilter { CisloFaktury = SearchText };
            var rows = IsIssued
                ? (await _invoiceService.GetIssuedInvoicesAsync(filter)).Select(DokladRadek.Z)
                : (await _invoiceService.GetReceivedInvoicesAsync(filter)).Select(DokladRadek.Z);
            // Any value other than the two filter constants shows all rows.
            rows = Filtr switch
            {
                FiltrNezaplacene => rows.Where(r => r.JeNezaplaceny),
                FiltrPoSplatnosti => rows.Where(r => r.PoSplatnosti),
                _ => rows
            };

            // The page is cut after the status filter, so the page count reflects the filtered
            // rows only.
            var result = rows.ToList().ToPagedResult(Paging.CurrentPage, Paging.PageSize);
            Invoices.Clear();
            foreach (var r in result.Items)
                Invoices.Add(r);
            Paging.UpdateFromResult(result);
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

    /// <summary>
    /// Every change of selection reloads the payments. Deselecting leaves the list empty.
    /// </summary>
    partial void OnSelectedInvoiceChanged(DokladRadek? value) => LoadPaymentsCommand.Execute(null);

    [RelayCommand]
    private async Task LoadPaymentsAsync()
    {
        Payments.Clear();
        // The list is cleared before the check, so a null selection ends with no payments shown.
        if (SelectedInvoice is not { } radek) return;
        // The row's own IsIssued chooses the service call, not the view's IsIssued.
        var rows = radek.IsIssued
            ? (await _paymentService.GetIssuedPaymentsAsync(radek.InvoiceId))
                .Select(p => new PlatbaRadek(p.Id, p.DatumZaplaceni, p.Zaplaceno, p.Poznamka))
            : (await _paymentService.GetReceivedPaymentsAsync(radek.InvoiceId))
                .Select(p => new PlatbaRadek(p.Id, p.DatumZaplaceni, p.Zaplaceno, p.Poznamka));
        foreach (var r in rows)
            Payments.Add(r);
    }

    [RelayCommand]
    private async Task OpenPaymentDialogAsync()
    {
        if (SelectedInvoice is null)
        {
            ShowToast("Nejprve vyberte fakturu ze seznamu.");
            return;
        }

        var dialog = _paymentDialogFactory();
        dialog.InvoiceId = SelectedInvoice.InvoiceId;
        dialog.IsIssued = SelectedInvoice.IsIssued;
        // The dialog is initialised before it is exposed, so the view never shows it half-filled.
        await dialog.InitializeAsync();
        // Dialog se zavře (Confirm i Cancel) a přehled se načte znovu.
        dialog.PropertyChanged += (_, e) =>
        {
            // Other property changes are ignored, and so is a reset to null. A non-null
            // DialogResult closes the dialog and reloads the list.
            if (e.PropertyName != nameof(PaymentDialogViewModel.DialogResult) || dialog.DialogResult is null) return;
            PaymentDialog = null;
            LoadCommand.Execute(null);
        };
        PaymentDialog = dialog;
    }
}
