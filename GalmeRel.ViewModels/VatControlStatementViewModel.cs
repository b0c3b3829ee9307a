/*
 * Drives a screen that loads companies, generates a VAT control statement preview for a chosen
 * company, period and filing type, and exports that preview as XML. InitializeAsync fills the
 * company list, NactiNahledAsync stores the generated report in Nahled with its warnings, and
 * ExportujXmlAsync serializes Nahled, writes it to a path returned by SaveXmlFileAction and logs
 * an audit record. A preview must be loaded and SaveXmlFileAction assigned before export does
 * anything. IsLoading and ErrorMessage are shared by both commands for progress and failure
 * reporting.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class VatControlStatementViewModel : ViewModelBase
{
    private readonly IVatControlStatementService _khService;
    private readonly INavigationService _navigation;
    private readonly ICompanyService _companyService;
    private readonly IAuditService _auditService;

    public ObservableCollection<FirmaInfo> DostupneFirmy { get; } = new();

    [ObservableProperty]
    private FirmaInfo? _vybranaFirma;

    /// <summary>
    /// Range(Y-3, 4) yields Y-3..Y and Reverse puts them newest first, so for current year Y the
    /// list is Y, Y-1, Y-2, Y-3.
    /// </summary>
    public IReadOnlyList<int> DostupneRoky { get; } =
        Enumerable.Range(DateTime.Today.Year - 3, 4).Reverse().ToList();

    [ObservableProperty]
    private int _vybranyRok = DateTime.Today.Year;

    public IReadOnlyList<MesicItem> Mesice { get; } = new[]
    {
        new MesicItem(1, "Leden"), new MesicItem(2, "Únor"), new MesicItem(3, "Březen"),
        new MesicItem(4, "Duben"), new MesicItem(5, "Květen"), new MesicItem(6, "Červen"),
        new MesicItem(7, "Červenec"), new MesicItem(8, "Srpen"), new MesicItem(9, "Září"),
        new MesicItem(10, "Říjen"), new MesicItem(11, "Listopad"), new MesicItem(12, "Prosinec"),
    };

    public IReadOnlyList<CtvrtletiItem> Ctvrtleti { get; } = new[]
    {
        new CtvrtletiItem(1, "1. čtvrtletí (leden–březen)"),
        new CtvrtletiItem(2, "2. čtvrtletí (duben–červen)"),
        new CtvrtletiItem(3, "3. čtvrtletí (červenec–září)"),
        new CtvrtletiItem(4, "4. čtvrtletí (říjen–prosinec)"),
    };

    [ObservableProperty]
    private bool _jeMesicniObdobi = true;

    [ObservableProperty]
    private int _vybranyMesic = DateTime.Today.Month;

    /// <summary>
    /// Starts at quarter 1 whatever today's month is, unlike the month default.
    /// </summary>
    [ObservableProperty]
    private int _vybraneCtvrtleti = 1;

    public IReadOnlyList<VatControlFilingType> TypyPodani { get; } =
        Enum.GetValues<VatControlFilingType>();

    [ObservableProperty]
    private VatControlFilingType _typPodani = VatControlFilingType.Radne;

    public ObservableCollection<string> VarovaniSeznam { get; } = new();

    [ObservableProperty]
    private VatControlStatementReport? _nahled;

    [ObservableProperty]
    private bool _jeNahledNacten;

    [ObservableProperty]
    private bool _jeKvartalniObdobi;

    [ObservableProperty]
    private bool _maVarovani;

    /// <summary>
    /// Keeps the two period flags opposite; the initial false of _jeKvartalniObdobi already matches
    /// the true default, since this handler only runs on a change.
    /// </summary>
    partial void OnJeMesicniObdobiChanged(bool value) => JeKvartalniObdobi = !value;

    public record MesicItem(int Cislo, string Nazev);
    public record CtvrtletiItem(int Cislo, string Nazev);

    /// <summary>Delegát pro výběr cesty k uložení XML. Vrátí vybranou cestu nebo null.</summary>
    public Func<string, string?>? SaveXmlFileAction { get; set; }

    public VatControlStatementViewModel(
        IVatControlStatementService khService,
        INavigationService navigation,
        ICompanyService companyService,
        IAuditService auditService)
    {
        _khService = khService;
        _navigation = navigation;
        _companyService = companyService;
        _auditService = auditService;
    }

    public override async Task InitializeAsync()
    {
        await NactiFirmyAsync();
    }

    private async Task NactiFirmyAsync()
    {
        DostupneFirmy.Clear();
        // OrderByDescending on a bool puts true first, so VAT payers and identified persons come
        // before other companies, each group sorted by name.
        var firmy = (await _companyService.GetAllAsync())
            .OrderByDescending(f => f.DphStatus == DphStatus.PlatceDph || f.DphStatus == DphStatus.IdentifikovanaOsoba)
            .ThenBy(f => f.Nazev)
            .ToList();

        foreach (var f in firmy)
            DostupneFirmy.Add(f);

        // Preselects the first payer or identified person, falls back to the first company, and
        // ends up null when the list is empty.
        VybranaFirma = firmy.FirstOrDefault(f => f.DphStatus == DphStatus.PlatceDph || f.DphStatus == DphStatus.IdentifikovanaOsoba)
                       ?? firmy.FirstOrDefault();
    }

    [RelayCommand]
    private async Task NactiNahledAsync()
    {
        if (VybranaFirma == null) { ShowToast("Nejprve vyberte firmu."); return; }

        IsLoading = true;
        ErrorMessage = null;
        // Cleared before generating so warnings from an earlier preview are not shown with the new
        // one.
        VarovaniSeznam.Clear();
        try
        {
            // Exactly one of month or quarter is passed, the other as null, depending on the
            // period toggle.
            VatControlPeriod period = JeMesicniObdobi
                ? new VatControlPeriod(VybranyRok, VybranyMesic, null)
                : new VatControlPeriod(VybranyRok, null, VybraneCtvrtleti);

            var report = await _khService.GenerateAsync(VybranaFirma.Id, period, TypPodani);
            Nahled = report;
            JeNahledNacten = true;

            foreach (var w in report.Warnings)
                VarovaniSeznam.Add($"[{w.Kod}] {w.Zprava}");
            // Derived from the filled list so the flag matches what is displayed.
            MaVarovani = VarovaniSeznam.Count > 0;

            // Only a hint; the empty report is still kept as the loaded preview.
            if (report.A4.Count + report.B2.Count == 0 && report.A5.IsEmpty && report.B3.IsEmpty)
                ShowToast("V daném období nebyly nalezeny žádné zdanitelné faktury.");
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při načítání náhledu: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ExportujXmlAsync()
    {
        if (Nahled == null) { ShowToast("Nejprve načtěte náhled."); return; }
        if (SaveXmlFileAction == null) { ShowToast("Dialog pro výběr souboru není dostupný."); return; }

        try
        {
            IsLoading = true;
            var xml = _khService.SerializeToXml(Nahled);

            // Název i auditní záznam popisují načtený náhled, ne výběr změněný po jeho načtení.
            var obdobi = Nahled.Obdobi;
            // Month uses two digits, so month 3 of year Y gives KH_DPH_Y-03.xml, while quarter 2
            // gives KH_DPH_Y-Q2.xml.
            var nazev = obdobi.IsMesicni
                ? $"KH_DPH_{obdobi.Rok}-{obdobi.Mesic:D2}.xml"
                : $"KH_DPH_{obdobi.Rok}-Q{obdobi.Ctvrtleti}.xml";

            var path = SaveXmlFileAction(nazev);
            // A null or empty path means the dialog was cancelled; nothing is written or logged,
            // and finally still clears IsLoading.
            if (string.IsNullOrEmpty(path)) return;

            // UTF8Encoding(false) writes UTF-8 without a byte order mark.
            await File.WriteAllTextAsync(path, xml, new System.Text.UTF8Encoding(false));

            // Runs only after the file write succeeded; a failure in either step lands in the
            // catch and sets ErrorMessage.
            await _auditService.LogAsync(
                "Export", "KH DPH",
                $"Exportováno kontrolní hlášení DPH za období {(obdobi.IsMesicni ? $"{obdobi.Mesic:D2}/{obdobi.Rok}" : $"Q{obdobi.Ctvrtleti}/{obdobi.Rok}")} do {Path.GetFileName(path)}",
                Nahled.NazevFirmy, Nahled.FirmaInfoId);

            ShowToast($"XML uloženo: {Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při exportu: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ZpetNaDashboard()
    {
        _navigation.NavigateTo<DashboardViewModel>();
    }

    /// <summary>
    /// Maps each known filing type to its display text; any other enum value falls back to its
    /// identifier name.
    /// </summary>
    public static string PopisTypuPodani(VatControlFilingType t) => t switch
    {
        VatControlFilingType.Radne => "Řádné",
        VatControlFilingType.Opravne => "Opravné",
        VatControlFilingType.Nasledne => "Následné",
        _ => t.ToString()
    };
}
