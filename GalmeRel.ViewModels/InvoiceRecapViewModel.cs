/*
 * Shows summary totals of the issued and the received documents for the period held by the base
 * class. LoadAsync builds one period filter with FiltrObdobi and queries both lists with it. Each
 * invoice is mapped to a DokladRadek, and each list is summed with SouhrnDokladu.Z into Vydane or
 * Prijate.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Services;

namespace GalmeRel.ViewModels;

/// <summary>
/// „Rekapitulace": součty vydaných a přijatých dokladů účtující firmy za období.
/// </summary>
public partial class InvoiceRecapViewModel : DokladyZaObdobiViewModel
{
    [ObservableProperty] private SouhrnDokladu? _vydane;
    [ObservableProperty] private SouhrnDokladu? _prijate;

    public InvoiceRecapViewModel(IInvoiceService invoiceService, ICompanyService companyService, PeriodFilter periodFilter)
        : base(invoiceService, companyService, periodFilter)
    {
    }

    [RelayCommand]
    protected override async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            var filter = FiltrObdobi();
            // The two queries run one after another. If the second one throws, Vydane already
            // holds the new sum while Prijate keeps its previous value.
            Vydane = SouhrnDokladu.Z((await _invoiceService.GetIssuedInvoicesAsync(filter)).Select(DokladRadek.Z));
            Prijate = SouhrnDokladu.Z((await _invoiceService.GetReceivedInvoicesAsync(filter)).Select(DokladRadek.Z));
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
}
