/*
 * Exports one company's invoices for a chosen date range to a Pohoda XML file. InitializeAsync
 * fills the company list sorted by name and preselects the first entry. The export command then
 * checks the company, the save-dialog hook and the date order, and only then asks the export
 * service for the XML. After that it asks the view for a target path, writes the file, records an
 * audit entry and reports the outcome through StatusMessage and toasts.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.ViewModels.Base;
using GalmeRel.Core.Services;

namespace GalmeRel.ViewModels;

/// <summary>
/// VM pro dialog "Export do Pohody".
/// </summary>
public partial class PohodaExportViewModel : ViewModelBase
{
    private readonly IPohodaExportService _service;
    private readonly ICompanyService _companyService;
    private readonly INavigationService _navigation;
    private readonly IAuditService _auditService;

    /// <summary>
    /// Hook pro view - dialog pro uložení XML. Vrátí FilePath nebo "" pro cancel.
    /// </summary>
    public System.Func<string, string>? SaveXmlFileAction { get; set; }

    public ObservableCollection<FirmaInfo> DostupneFirmy { get; } = new();

    [ObservableProperty] private FirmaInfo? _vybranaFirma;
    /// <summary>
    /// The default start is the first day of the current month, so the initial range runs from the
    /// month's start to today.
    /// </summary>
    [ObservableProperty] private DateTime _datumOd = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _datumDo = DateTime.Today;
    [ObservableProperty] private string? _statusMessage;

    public PohodaExportViewModel(
        IPohodaExportService service,
        ICompanyService companyService,
        INavigationService navigation,
        IAuditService auditService)
    {
        _service = service;
        _companyService = companyService;
        _navigation = navigation;
        _auditService = auditService;
    }

    public override async Task InitializeAsync()
    {
        // Clearing first keeps repeated initialization from listing companies twice.
        DostupneFirmy.Clear();
        foreach (var f in (await _companyService.GetAllAsync()).OrderBy(f => f.Nazev))
            DostupneFirmy.Add(f);
        // With no companies this stays null, and ExportujAsync then stops at its first check.
        VybranaFirma = DostupneFirmy.FirstOrDefault();
    }

    [RelayCommand]
    private async Task ExportujAsync()
    {
        if (VybranaFirma is null) { ShowToast("Vyberte firmu."); return; }
        if (SaveXmlFileAction is null)
        {
            ShowToast("Dialog pro výběr souboru není dostupný.");
            return;
        }
        // Equal dates pass this check, so a single-day range is allowed.
        if (DatumDo < DatumOd)
        {
            ShowToast("Datum DO musí být po datu OD.");
            return;
        }

        try
        {
            IsLoading = true;
            StatusMessage = "Generuji XML…";

            // The XML is generated before the save dialog opens. Cancelling the dialog throws that
            // work away, and any exception from the service lands in the catch below.
            var xml = await _service.ExportInvoicesAsync(VybranaFirma.Id, DatumOd, DatumDo);

            var suggestedName = $"pohoda-export-{DatumOd:yyyy-MM-dd}-{DatumDo:yyyy-MM-dd}.xml";
            var path = SaveXmlFileAction(suggestedName);
            // A null or empty path means cancel. Returning here still runs finally, but
            // StatusMessage keeps its "generating" text.
            if (string.IsNullOrEmpty(path)) return;

            // UTF8Encoding(false) writes the file without a byte-order mark.
            await File.WriteAllTextAsync(path, xml, new UTF8Encoding(false));
            // The audit entry is written only after the file exists. If logging throws, the file
            // remains on disk while the status shows an error.
            await _auditService.LogAsync(
                "Export", "Pohoda XML",
                $"Pohoda XML export {DatumOd:yyyy-MM-dd}..{DatumDo:yyyy-MM-dd} → {Path.GetFileName(path)}",
                VybranaFirma.Nazev, VybranaFirma.Id);

            StatusMessage = $"Uloženo: {Path.GetFileName(path)}";
            ShowToast("Pohoda XML export hotov.");
        }
        catch (Exception ex)
        {
            // Failures are reported in the status line, not as a toast.
            StatusMessage = $"Chyba: {ex.Message}";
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
}
