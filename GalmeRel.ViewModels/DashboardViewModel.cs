/*
 * Drives the invoice overview. The issued and received lists share one set of filters, but each
 * has its own pager and is loaded separately. Commands act on the selected invoice of the current
 * tab, found through VybranaFaktura. They either navigate to the editor, preview or reports, call
 * IInvoiceService directly and reload the affected list, or open the payment dialog as an overlay.
 * Filters take effect only through SearchAsync or ClearFiltersAsync, which start both lists again
 * from page 1.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Eet;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// Přehled dokladů: vydané faktury (záložka 0) a přijaté faktury (záložka 1), filtrované
/// a stránkované. Odtud se otevírá editor, náhled, platby, rekapitulace a soupis.
/// </summary>
public partial class DashboardViewModel : ViewModelBase
{
    private readonly IInvoiceService _invoiceService;
    private readonly IEetService _eetService;
    private readonly ISettingsService _settingsService;
    private readonly ICompanyService _companyService;
    private readonly IOnlineLicenseService _licenseService;
    private readonly PeriodFilter _periodFilter;
    private readonly INavigationService _navigation;
    /// <summary>
    /// Produces a fresh PaymentDialogViewModel for each RecordPaymentAsync call.
    /// </summary>
    private readonly Func<PaymentDialogViewModel> _paymentDialogFactory;

    /// <summary>
    /// Every command decides by this index whether it works on the issued or the received
    /// selection. Any value other than 0 counts as received.
    /// </summary>
    [ObservableProperty]
    private int _selectedTabIndex;

    public ObservableCollection<FakturaVydana> IssuedInvoices { get; } = new();
    public ObservableCollection<FakturaPrijata> ReceivedInvoices { get; } = new();

    public PaginationViewModel IssuedPaging { get; }
    public PaginationViewModel ReceivedPaging { get; }

    public ObservableCollection<FirmaInfo> Firmy { get; } = new();
    /// <summary>
    /// The fixed list of states offered by the state filter.
    /// </summary>
    public string[] Stavy { get; } =
    [
        StavFaktury.Nezaplaceno, StavFaktury.CastecneZaplaceno, StavFaktury.Zaplaceno,
        StavFaktury.Zruseno, StavFaktury.ZalohovaFaktura
    ];

    [ObservableProperty] private FakturaVydana? _selectedIssuedInvoice;
    [ObservableProperty] private FakturaPrijata? _selectedReceivedInvoice;

    [ObservableProperty] private string? _filterCislo;
    [ObservableProperty] private string? _filterZakaznik;
    [ObservableProperty] private string? _filterStav;
    [ObservableProperty] private FirmaInfo? _filterFirma;
    [ObservableProperty] private TimePeriod? _filterObdobi;
    [ObservableProperty] private DateTime? _filterDatumOd;
    [ObservableProperty] private DateTime? _filterDatumDo;

    [ObservableProperty] private bool _isDeleteConfirmVisible;
    [ObservableProperty] private PaymentDialogViewModel? _paymentDialog;

    public DashboardViewModel(
        IInvoiceService invoiceService,
        IEetService eetService,
        ISettingsService settingsService,
        ICompanyService companyService,
        IOnlineLicenseService licenseService,
        PeriodFilter periodFilter,
        INavigationService navigation,
        Func<PaymentDialogViewModel> paymentDialogFactory)
    {
        _invoiceService = invoiceService;
        _eetService = eetService;
        _settingsService = settingsService;
        _companyService = companyService;
        _licenseService = licenseService;
        _periodFilter = periodFilter;
        _navigation = navigation;
        _paymentDialogFactory = paymentDialogFactory;

        // Each pager gets its own list's loader, so paging on one tab reloads only that list.
        IssuedPaging = new PaginationViewModel(LoadIssuedAsync);
        ReceivedPaging = new PaginationViewModel(LoadReceivedAsync);
    }

    private bool JeVydana => SelectedTabIndex == 0;

    public override async Task InitializeAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        // With no settings, or no value in them, both pagers show 50 rows per page.
        IssuedPaging.PageSize = ReceivedPaging.PageSize = settings?.VychoziPocetZaznamu ?? 50;
        Firmy.Clear();
        foreach (var f in await _companyService.GetAllAsync())
            Firmy.Add(f);

        // Both lists are loaded up front, one after the other.
        await LoadIssuedAsync();
        await LoadReceivedAsync();
    }

    /// <summary>Zvolené období vyplní datum od/do; „Jiný časový rozsah" je nechá na uživateli.</summary>
    partial void OnFilterObdobiChanged(TimePeriod? value)
    {
        // Null or Vlastni leaves the dates as they are. Any other period overwrites both dates
        // with the range from PeriodFilter.GetRange.
        if (value is not { } obdobi || obdobi == TimePeriod.Vlastni) return;
        var (od, @do) = _periodFilter.GetRange(obdobi);
        FilterDatumOd = od;
        FilterDatumDo = @do;
    }

    /// <summary>
    /// Both lists are built from one filter, and only the paging differs, so issued and received
    /// always share the same filters.
    /// </summary>
    private InvoiceFilter Filtr(PaginationViewModel paging) => new()
    {
        CisloFaktury = FilterCislo,
        Zakaznik = FilterZakaznik,
        Stav = FilterStav,
        FirmaInfoId = FilterFirma?.Id,
        DatumOd = FilterDatumOd,
        DatumDo = FilterDatumDo,
        PageNumber = paging.CurrentPage,
        PageSize = paging.PageSize
    };

    private async Task LoadIssuedAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            var result = await _invoiceService.GetIssuedInvoicesPagedAsync(Filtr(IssuedPaging));
            // EET states are fetched in one call, and only for the invoices on the current page.
            // Invoices with no entry get no state text.
            var eet = await _eetService.GetStavyDokladuAsync(result.Items.Select(f => f.Id).ToList());
            IssuedInvoices.Clear();
            foreach (var f in result.Items)
            {
                // The text is set on the loaded entities before they enter the collection, so the
                // grid shows it on first display.
                f.EetStavText = eet.TryGetValue(f.Id, out var stav) ? EetFronta.TextStavu(stav) : null;
                IssuedInvoices.Add(f);
            }
            IssuedPaging.UpdateFromResult(result);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při načítání faktur: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadReceivedAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            var result = await _invoiceService.GetReceivedInvoicesPagedAsync(Filtr(ReceivedPaging));
            ReceivedInvoices.Clear();
            foreach (var f in result.Items)
                ReceivedInvoices.Add(f);
            ReceivedPaging.UpdateFromResult(result);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při načítání faktur: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Both pagers return to page 1, because a new filter can produce fewer pages than the
        // current page number.
        IssuedPaging.ResetToFirstPage();
        ReceivedPaging.ResetToFirstPage();
        await LoadIssuedAsync();
        await LoadReceivedAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        FilterCislo = null;
        FilterZakaznik = null;
        FilterStav = null;
        FilterFirma = null;
        // Setting the period to null returns early in OnFilterObdobiChanged, so the dates are
        // cleared explicitly by the next lines.
        FilterObdobi = null;
        FilterDatumOd = null;
        FilterDatumDo = null;
        await SearchAsync();
    }

    /// <summary>Id faktury vybrané na aktuální záložce; bez výběru upozorní a vrátí null.</summary>
    private int? VybranaFaktura(bool jenVydana = false)
    {
        // Issued-only actions refuse on the received tab before looking at the selection. For
        // example, CreateCreditNote on tab 1 shows a toast and opens nothing.
        if (jenVydana && !JeVydana)
        {
            ShowToast("Tuto akci lze provést jen s vydanou fakturou.");
            return null;
        }
        var id = JeVydana ? SelectedIssuedInvoice?.Id : SelectedReceivedInvoice?.Id;
        if (id is null) ShowToast("Nejprve vyberte fakturu ze seznamu.");
        return id;
    }

    /// <summary>
    /// Opens the editor through navigation, with a callback that sets the mode, type and source
    /// invoice. The id is null for new invoices.
    /// </summary>
    private void OtevritEditor(InvoiceEditorMode mode, InvoiceType typ, int? id) =>
        _navigation.NavigateTo<InvoiceEditorViewModel>(vm =>
        {
            vm.Mode = mode;
            vm.Typ = typ;
            vm.SourceInvoiceId = id;
        });

    [RelayCommand]
    private void NewIssuedInvoice() => OtevritEditor(InvoiceEditorMode.Nova, InvoiceType.Vydana, null);

    [RelayCommand]
    private void NewReceivedInvoice() => OtevritEditor(InvoiceEditorMode.Nova, InvoiceType.Prijata, null);

    [RelayCommand]
    private void EditInvoice()
    {
        // Editing opens in Nahled mode, with the type of the current tab.
        if (VybranaFaktura() is int id)
            OtevritEditor(InvoiceEditorMode.Nahled, JeVydana ? InvoiceType.Vydana : InvoiceType.Prijata, id);
    }

    [RelayCommand]
    private void CreateAdvanceInvoice()
    {
        if (VybranaFaktura(jenVydana: true) is int id)
            OtevritEditor(InvoiceEditorMode.Zalohova, InvoiceType.Vydana, id);
    }

    [RelayCommand]
    private void CreateCreditNote()
    {
        if (VybranaFaktura(jenVydana: true) is int id)
            OtevritEditor(InvoiceEditorMode.Dobropis, InvoiceType.Vydana, id);
    }

    [RelayCommand]
    private void PreviewInvoice()
    {
        if (VybranaFaktura() is int id)
        {
            // The tab is read before the callback, so the preview gets the type that was current
            // at the click.
            var vydana = JeVydana;
            _navigation.NavigateTo<InvoicePreviewViewModel>(vm =>
            {
                vm.InvoiceId = id;
                vm.IsIssued = vydana;
            });
        }
    }

    /// <summary>
    /// Vydaná faktura se zkopíruje rovnou s dalším číslem z řady; přijatá se otevře jako kopie
    /// v editoru.
    /// </summary>
    [RelayCommand]
    private async Task CopyInvoiceAsync()
    {
        if (VybranaFaktura() is not int id) return;
        // A received invoice is copied in the editor. An issued one is copied directly by the
        // service after the license check.
        if (!JeVydana)
        {
            OtevritEditor(InvoiceEditorMode.Kopie, InvoiceType.Prijata, id);
            return;
        }

        try
        {
            // A non-null refusal text blocks the copy and is shown as the error.
            if (await InvoiceEditorViewModel.OdmitnutiBezplatneVerzeAsync(_licenseService) is { } odmitnuti)
            {
                ErrorMessage = odmitnuti;
                return;
            }
            var kopie = await _invoiceService.CopyIssuedInvoiceAsync(id);
            ShowToast($"Vytvořena kopie faktury č. {kopie.CisloFaktury}.");
            // Only the issued list is reloaded, so the new copy appears in it.
            await LoadIssuedAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při kopírování: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task CancelInvoiceAsync()
    {
        if (VybranaFaktura(jenVydana: true) is not int id) return;
        try
        {
            // Reached only for an issued invoice; the reload shows its new state.
            await _invoiceService.CancelIssuedInvoiceAsync(id);
            await LoadIssuedAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při stornování: {ex.Message}";
        }
    }

    [RelayCommand]
    private void DeleteInvoice()
    {
        // Only opens the confirmation; ConfirmDeleteAsync deletes.
        if (VybranaFaktura() is not null) IsDeleteConfirmVisible = true;
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        IsDeleteConfirmVisible = false;
        // The selection and tab are read again at confirmation time, not taken from DeleteInvoice.
        // With no selection, nothing happens.
        var id = JeVydana ? SelectedIssuedInvoice?.Id : SelectedReceivedInvoice?.Id;
        if (id is null) return;
        try
        {
            if (JeVydana)
            {
                await _invoiceService.DeleteIssuedInvoiceAsync(id.Value);
                await LoadIssuedAsync();
            }
            else
            {
                await _invoiceService.DeleteReceivedInvoiceAsync(id.Value);
                await LoadReceivedAsync();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při mazání: {ex.Message}";
        }
    }

    [RelayCommand]
    private void CancelDelete() => IsDeleteConfirmVisible = false;

    /// <summary>
    /// Platby vybrané faktury v překryvném dialogu; po jeho zavření se seznam načte znovu.
    /// </summary>
    [RelayCommand]
    private async Task RecordPaymentAsync()
    {
        if (VybranaFaktura() is not int id) return;
        var dialog = _paymentDialogFactory();
        dialog.InvoiceId = id;
        dialog.IsIssued = JeVydana;
        // The dialog is initialized before it is shown, so the overlay opens with its data loaded.
        await dialog.InitializeAsync();
        // Reacts only when DialogResult becomes non-null. It then closes the overlay and reloads
        // the list that matches the dialog's IsIssued, not the current tab.
        dialog.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName != nameof(DialogViewModelBase.DialogResult) || dialog.DialogResult is null) return;
            PaymentDialog = null;
            await (dialog.IsIssued ? LoadIssuedAsync() : LoadReceivedAsync());
        };
        // Assigning PaymentDialog is what shows the overlay.
        PaymentDialog = dialog;
    }

    [RelayCommand]
    private void OpenRecap() => _navigation.NavigateTo<InvoiceRecapViewModel>();

    /// <summary>
    /// Both reports open without passing the current filters or selection.
    /// </summary>
    [RelayCommand]
    private void OpenSummary() => _navigation.NavigateTo<InvoiceSummaryViewModel>();
}
