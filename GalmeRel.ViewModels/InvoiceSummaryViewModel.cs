/*
 * Lists the issued or received invoices for the base-class period, oldest first, with a totals
 * row. LoadAsync reads IsIssued at the moment it runs to choose the service call. It maps each
 * invoice to a DokladRadek, fills Invoices in date order, and then sums exactly those rows into
 * Celkem.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Services;

namespace GalmeRel.ViewModels;

/// <summary>
/// „Soupis faktur": seznam vydaných nebo přijatých faktur účtující firmy za období
/// se součtovým řádkem, k tisku.
/// </summary>
public partial class InvoiceSummaryViewModel : DokladyZaObdobiViewModel
{
    public ObservableCollection<DokladRadek> Invoices { get; } = new();

    /// <summary>true = vydané faktury, false = přijaté.</summary>
    [ObservableProperty] private bool _isIssued = true;

    /// <summary>Součtový řádek soupisu.</summary>
    [ObservableProperty] private SouhrnDokladu? _celkem;

    public InvoiceSummaryViewModel(IInvoiceService invoiceService, ICompanyService companyService, PeriodFilter periodFilter)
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
            // rows is a deferred Select. Sorting and copying happen in the loop below.
            var rows = IsIssued
                ? (await _invoiceService.GetIssuedInvoicesAsync(filter)).Select(DokladRadek.Z)
                : (await _invoiceService.GetReceivedInvoicesAsync(filter)).Select(DokladRadek.Z);
            // Soupis jde od nejstaršího dokladu.
            Invoices.Clear();
            // Invoices issued on the same date are ordered by number, so they always print in the
            // same sequence.
            foreach (var r in rows.OrderBy(r => r.DatumVydani).ThenBy(r => r.CisloFaktury))
                Invoices.Add(r);
            // The total is summed from the collection just filled, so it always matches the rows
            // shown.
            Celkem = SouhrnDokladu.Z(Invoices);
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
