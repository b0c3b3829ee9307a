using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// „Rekapitulace": součty vydaných a přijatých dokladů účtující firmy za období.
/// </summary>
public partial class InvoiceRecapViewModel : ViewModelBase
{
    private readonly IInvoiceService _invoiceService;
    private readonly ICompanyService _companyService;
    private readonly PeriodFilter _periodFilter;

    public IReadOnlyList<TimePeriod> Obdobi { get; } = Enum.GetValues<TimePeriod>();
    public ObservableCollection<FirmaInfo> DostupneFirmy { get; } = new();

    /// <summary>Null = všechny firmy.</summary>
    [ObservableProperty] private FirmaInfo? _vybranaFirma;
    [ObservableProperty] private TimePeriod _vybraneObdobi = TimePeriod.Mesic;
    [ObservableProperty] private DateTime _datumOd;
    [ObservableProperty] private DateTime _datumDo;

    [ObservableProperty] private SouhrnDokladu? _vydane;
    [ObservableProperty] private SouhrnDokladu? _prijate;

    public InvoiceRecapViewModel(IInvoiceService invoiceService, ICompanyService companyService, PeriodFilter periodFilter)
    {
        _invoiceService = invoiceService;
        _companyService = companyService;
        _periodFilter = periodFilter;
        (DatumOd, DatumDo) = _periodFilter.GetRange(VybraneObdobi);
    }

    /// <summary>Vlastní období ponechá zadaná data.</summary>
    partial void OnVybraneObdobiChanged(TimePeriod value)
    {
        if (value != TimePeriod.Vlastni)
            (DatumOd, DatumDo) = _periodFilter.GetRange(value);
    }

    public override async Task InitializeAsync()
    {
        DostupneFirmy.Clear();
        foreach (var f in await _companyService.GetAllAsync())
            DostupneFirmy.Add(f);
        var current = await _companyService.GetCurrentAsync();
        VybranaFirma = DostupneFirmy.FirstOrDefault(f => f.Id == current?.Id);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // DatumDo platí celý den.
            var filter = new InvoiceFilter
            {
                FirmaInfoId = VybranaFirma?.Id,
                DatumOd = DatumOd.Date,
                DatumDo = DatumDo.Date.AddDays(1).AddTicks(-1)
            };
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
