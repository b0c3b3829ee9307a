/*
 * Holds the company and period selection that derived recap and invoice-list view models filter
 * by. The constructor fills DatumOd and DatumDo from PeriodFilter for the default Mesic period.
 * Choosing any other non-custom period refreshes both dates. InitializeAsync loads the companies
 * and preselects the current one, and only then calls the derived LoadAsync, which builds its
 * query from FiltrObdobi.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// Společný základ rekapitulace a soupisu faktur: výběr účtující firmy a období.
/// </summary>
public abstract partial class DokladyZaObdobiViewModel : ViewModelBase
{
    /// <summary>
    /// Protected so derived classes can run their invoice queries with the filter built here.
    /// </summary>
    protected readonly IInvoiceService _invoiceService;
    private readonly ICompanyService _companyService;
    private readonly PeriodFilter _periodFilter;

    public IReadOnlyList<TimePeriod> Obdobi { get; } = Enum.GetValues<TimePeriod>();
    public ObservableCollection<FirmaInfo> DostupneFirmy { get; } = new();

    /// <summary>Null = všechny firmy.</summary>
    [ObservableProperty] private FirmaInfo? _vybranaFirma;
    [ObservableProperty] private TimePeriod _vybraneObdobi = TimePeriod.Mesic;
    [ObservableProperty] private DateTime _datumOd;
    [ObservableProperty] private DateTime _datumDo;

    protected DokladyZaObdobiViewModel(IInvoiceService invoiceService, ICompanyService companyService, PeriodFilter periodFilter)
    {
        _invoiceService = invoiceService;
        _companyService = companyService;
        _periodFilter = periodFilter;
        (DatumOd, DatumDo) = _periodFilter.GetRange(VybraneObdobi);
    }

    /// <summary>Vlastní období ponechá zadaná data.</summary>
    partial void OnVybraneObdobiChanged(TimePeriod value)
    {
        // For Vlastni the dates stay as the user typed them, so switching to it never overwrites
        // them.
        if (value != TimePeriod.Vlastni)
            (DatumOd, DatumDo) = _periodFilter.GetRange(value);
    }

    public override async Task InitializeAsync()
    {
        DostupneFirmy.Clear();
        foreach (var f in await _companyService.GetAllAsync())
            DostupneFirmy.Add(f);
        var current = await _companyService.GetCurrentAsync();
        // If there is no current company, or it is missing from the list, the selection stays
        // null, which means all companies.
        VybranaFirma = DostupneFirmy.FirstOrDefault(f => f.Id == current?.Id);
        await LoadAsync();
    }

    /// <summary>
    /// Called last in InitializeAsync, so the company selection and dates are already set when it
    /// runs.
    /// </summary>
    protected abstract Task LoadAsync();

    /// <summary>Filtr vybrané firmy a období; DatumDo platí celý den.</summary>
    protected InvoiceFilter FiltrObdobi() => new()
    {
        FirmaInfoId = VybranaFirma?.Id,
        DatumOd = DatumOd.Date,
        DatumDo = DatumDo.Date.AddDays(1).AddTicks(-1)
    };
}
