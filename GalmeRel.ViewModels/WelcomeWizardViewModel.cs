/*
 * Runs a three-step first-run wizard that collects company details, an optional logo and a VAT
 * status, then saves them as a new FirmaInfo through ICompanyService. Step 1 can fill the details
 * from an ARES lookup by IČO. CurrentStep moves between 1 and 3 through Next and Back, and its
 * change handler re-raises the IsStep flags the view binds to. The view supplies BrowseLogoAction
 * for picking a file and OnFinishedAction, which Finish calls after a successful save and Skip
 * calls directly. WasCompleted or WasSkipped then tells which path ended the wizard.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// První spuštění aplikace — pozdravný / onboarding wizard.
/// </summary>
public partial class WelcomeWizardViewModel : ViewModelBase
{
    private readonly IAresLookupService _ares;
    private readonly ICompanyService _companyService;

    /// <summary>
    /// Stays within 1..3 because Next only increments below 3 and Back only decrements above 1.
    /// </summary>
    [ObservableProperty] private int _currentStep = 1;
    [ObservableProperty] private bool _wasCompleted;
    [ObservableProperty] private bool _wasSkipped;

    // ARES
    [ObservableProperty] private string _ico = string.Empty;
    [ObservableProperty] private string _nazev = string.Empty;
    [ObservableProperty] private string _ulice = string.Empty;
    [ObservableProperty] private string _mesto = string.Empty;
    [ObservableProperty] private string _psc = string.Empty;
    [ObservableProperty] private string _dic = string.Empty;
    /// <summary>
    /// Set only after a successful lookup and never cleared, even if the name is edited afterwards;
    /// it gates legal-form detection in FinishAsync.
    /// </summary>
    [ObservableProperty] private bool _aresLookedUp;
    [ObservableProperty] private string? _aresMessage;

    // Logo
    [ObservableProperty] private byte[]? _logoData;
    [ObservableProperty] private bool _logoUploaded;

    // Status DPH
    [ObservableProperty] private bool _jePlatceDph;
    [ObservableProperty] private bool _jeIdentifikovanaOsoba;

    public WelcomeWizardViewModel(
        IAresLookupService ares, 
        ICompanyService companyService)
    {
        _ares = ares;
        _companyService = companyService;
    }

    public Func<byte[]?>? BrowseLogoAction { get; set; }
    public Action? OnFinishedAction { get; set; }

    public bool IsStep1 => CurrentStep == 1;
    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;

    /// <summary>
    /// IsStep1..3 are computed, so without these notifications bound step panels would not switch
    /// when the step changes.
    /// </summary>
    partial void OnCurrentStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsStep1));
        OnPropertyChanged(nameof(IsStep2));
        OnPropertyChanged(nameof(IsStep3));
    }

    [RelayCommand]
    private async Task LookupAresAsync()
    {
        // Strips surrounding and inner spaces, so "1234 5678 " becomes "12345678" before
        // validation.
        var ico = (Ico ?? string.Empty).Trim().Replace(" ", "");
        if (string.IsNullOrEmpty(ico))
        {
            AresMessage = "Zadejte IČO.";
            return;
        }
        // Invalid input is rejected locally, so no request reaches ARES.
        if (!_ares.IsValidIco(ico))
        {
            AresMessage = "Neplatné IČO (musí mít 8 číslic a platný kontrolní součet).";
            return;
        }

        try
        {
            IsLoading = true;
            AresMessage = "Hledám v ARES…";
            var (info, err) = await _ares.LookupAsync(ico);
            if (info is null)
            {
                AresMessage = "Nenalezeno: " + (err ?? "neznámá chyba");
                return;
            }
            // Overwrites whatever the user typed; missing address parts become empty strings, and
            // JeIdentifikovanaOsoba is left untouched.
            Nazev = info.Nazev;
            Ulice = info.Ulice ?? string.Empty;
            Mesto = info.Mesto ?? string.Empty;
            Psc = info.Psc ?? string.Empty;
            Dic = info.Dic ?? string.Empty;
            JePlatceDph = info.JePlatceDph;
            AresLookedUp = true;
            AresMessage = "Načteno z ARES — zkontrolujte a upravte podle potřeby.";
        }
        catch (Exception ex)
        {
            AresMessage = "Chyba při dotazu na ARES: " + ex.Message;
        }
        finally
        {
            // Also runs on the not-found return and on exceptions, so the busy state is always
            // cleared.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void UploadLogo()
    {
        if (BrowseLogoAction is null) return;
        var bytes = BrowseLogoAction();
        // A null or empty result, such as a cancelled picker, keeps any existing logo.
        if (bytes is { Length: > 0 })
        {
            LogoData = bytes;
            LogoUploaded = true;
        }
    }

    [RelayCommand]
    private void RemoveLogo()
    {
        LogoData = null;
        LogoUploaded = false;
    }

    /// <summary>
    /// Payer status wins when both flags are set: JePlatceDph true and JeIdentifikovanaOsoba true
    /// yields PlatceDph.
    /// </summary>
    public DphStatus EffectiveDphStatus =>
        JePlatceDph ? DphStatus.PlatceDph :
        JeIdentifikovanaOsoba ? DphStatus.IdentifikovanaOsoba :
        DphStatus.NePlatceDph;

    [RelayCommand]
    private void Next()
    {
        // Only step 1 is gated; steps 2 and 3 advance without checks.
        if (CurrentStep == 1 && string.IsNullOrWhiteSpace(Nazev))
        {
            ShowToast("Zadejte alespoň název firmy nebo IČO + ARES.");
            return;
        }
        if (CurrentStep < 3) CurrentStep++;
    }

    [RelayCommand]
    private void Back()
    {
        if (CurrentStep > 1) CurrentStep--;
    }

    [RelayCommand]
    private async Task FinishAsync()
    {
        // The company name is the only field required to save.
        if (string.IsNullOrWhiteSpace(Nazev))
        {
            ShowToast("Bez názvu firmy nelze pokračovat. Použijte Přeskočit, pokud chcete vyplnit později.");
            return;
        }
        try
        {
            IsLoading = true;
            // Blank optional fields are stored as null, and only Ico and Dic are trimmed. Invoice
            // numbering starts at 1 with empty prefix and suffix, and the legal form defaults to a
            // sole trader keeping tax records.
            var firma = new FirmaInfo
            {
                Nazev = Nazev,
                Ico = string.IsNullOrWhiteSpace(Ico) ? null : Ico.Trim(),
                Dic = string.IsNullOrWhiteSpace(Dic) ? null : Dic.Trim(),
                Ulice = string.IsNullOrWhiteSpace(Ulice) ? null : Ulice,
                Mesto = string.IsNullOrWhiteSpace(Mesto) ? null : Mesto,
                Psc = string.IsNullOrWhiteSpace(Psc) ? null : Psc,
                DphStatus = EffectiveDphStatus,
                LogoData = LogoData,
                FakturaPred = "",
                FakturaCislo = 1,
                FakturaPo = "",
                VsTyp = "cislo",
                ZpusobUcetnictvi = ZpusobUcetnictvi.DanovaEvidence,
                SubjektTyp = SubjektTyp.Osvc
            };

            // Detekce typu firmy z názvu
            if (AresLookedUp)
            {
                // Case-sensitive substring checks, except "spol. s r.o.", which is matched
                // ignoring case. "Alfa s.r.o." gives Sro and any name containing "a.s." gives As,
                // both with double-entry accounting. Names typed without an ARES lookup keep the
                // defaults.
                if (Nazev.Contains("s.r.o.") || Nazev.Contains("a.s.") || Nazev.Contains("spol. s r.o.", StringComparison.OrdinalIgnoreCase))
                {
                    firma.SubjektTyp = Nazev.Contains("a.s.") ? SubjektTyp.As : SubjektTyp.Sro;
                    firma.ZpusobUcetnictvi = ZpusobUcetnictvi.PodvojneUcetnictvi;
                }
            }

            if (firma.DphStatus == DphStatus.PlatceDph)
            {
                // The actual VAT registration date is not collected, so today is used.
                firma.DatumRegistraceDph = DateTime.Today;
            }

            // WasCompleted and the callback follow only a successful save; a failure sets
            // ErrorMessage and leaves the wizard open.
            await _companyService.CreateAsync(firma);
            WasCompleted = true;
            OnFinishedAction?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Nepodařilo se uložit firmu: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Skip()
    {
        // Saves nothing.
        WasSkipped = true;
        OnFinishedAction?.Invoke();
    }
}
