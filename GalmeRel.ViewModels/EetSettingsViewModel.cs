/*
 * Fills the company list, selects the current company, and each change of selection loads that
 * company's EET settings into the form properties. Saving and checking the connection both build a
 * fresh settings object from the form with Formular and validate it with ChybyFormulare. They pass
 * the typed password separately, and only when it is non-empty. _nacteno keeps the last loaded or
 * saved settings and supplies the record Id and the stored encrypted password. The queue warning
 * is refreshed after loading and after resending pending receipts.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Eet;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>EET (elektronická evidence tržeb) pro vybranou firmu: formulář se před uložením
/// i před ověřením spojení kontroluje; ověření pracuje s hodnotami z formuláře.</summary>
public partial class EetSettingsViewModel : ViewModelBase
{
    private readonly IEetService _eet;
    private readonly ICompanyService _companyService;
    /// <summary>
    /// Null until the first load for a company finishes. Formular then uses its Id (0 while null)
    /// and its encrypted password.
    /// </summary>
    private EetNastaveni? _nacteno;

    [ObservableProperty]
    private FirmaInfo? _selectedCompany;

    [ObservableProperty]
    private bool _zapnuto;

    /// <summary>Ostré prostředí. Playground je jen pro testování.</summary>
    [ObservableProperty]
    private bool _jeProdukce = true;

    [ObservableProperty]
    private string? _eic;

    [ObservableProperty]
    private string? _idJednotky;

    [ObservableProperty]
    private string? _idPokl;

    [ObservableProperty]
    private string? _cestaCertifikatu;

    /// <summary>Nové heslo. Prázdné při existujícím uloženém = necháme staré.</summary>
    [ObservableProperty]
    private string _heslo = string.Empty;

    [ObservableProperty]
    private bool _maUlozeneHeslo;

    [ObservableProperty]
    private bool _overovaciMod;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _vysledekOvereni;

    [ObservableProperty]
    private bool _overeniUspesne;

    [ObservableProperty]
    private bool _overujeSe;

    [ObservableProperty]
    private string? _stavFronty;

    [ObservableProperty]
    private string? _upozorneni;

    public ObservableCollection<FirmaInfo> Companies { get; } = new();

    public EetSettingsViewModel(IEetService eet, ICompanyService companyService)
    {
        _eet = eet;
        _companyService = companyService;
    }

    /// <summary>Otevřít dialog pro výběr certifikátu.</summary>
    public Func<string?>? BrowseCertificateAction { get; set; }

    /// <summary>
    /// Has no backing field, so its change notification is raised from OnJeProdukceChanged.
    /// </summary>
    public bool JePlayground
    {
        get => !JeProdukce;
        set => JeProdukce = !value;
    }

    public override async Task InitializeAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;

            Companies.Clear();
            foreach (var firma in await _companyService.GetAllAsync())
                Companies.Add(firma);

            var aktualni = await _companyService.GetCurrentAsync();
            // Falls back to the first company when the current one is not in the list. With an
            // empty list the selection stays null and nothing is loaded. Setting SelectedCompany
            // starts NacistAsync without awaiting it, so IsLoading can turn false before the
            // settings arrive.
            SelectedCompany = Companies.FirstOrDefault(c => c.Id == aktualni?.Id) ?? Companies.FirstOrDefault();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Nastavení EET se nepodařilo načíst: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task NacistAsync(int firmaId)
    {
        try
        {
            var nacteno = await _eet.GetNastaveniAsync(firmaId);
            // Mezitím vybraná jiná firma má vlastní načítání; starší výsledek se zahodí.
            if (SelectedCompany?.Id != firmaId) return;
            _nacteno = nacteno;

            Zapnuto = _nacteno.Zapnuto;
            JeProdukce = _nacteno.Prostredi == EetProstredi.Produkce;
            Eic = _nacteno.Eic;
            IdJednotky = _nacteno.IdJednotky;
            IdPokl = _nacteno.IdPokl;
            CestaCertifikatu = _nacteno.CestaCertifikatu;
            OverovaciMod = _nacteno.OverovaciMod;
            // Only the presence of the encrypted password is exposed. Heslo is cleared so that an
            // empty field means "keep the stored password".
            MaUlozeneHeslo = !string.IsNullOrEmpty(_nacteno.HesloCertifikatuSifrovane);
            Heslo = string.Empty;
            VysledekOvereni = null;
            StatusMessage = null;

            // A failure here falls into the same catch and shows the load error, even though the
            // settings above are already applied.
            await NacistStavFrontyAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Nastavení EET se nepodařilo načíst: {ex.Message}";
        }
    }

    private async Task NacistStavFrontyAsync()
    {
        var poLhute = await _eet.GetPoLhuteAsync();
        // Zero overdue receipts clears the warning to null.
        StavFronty = poLhute.Count == 0
            ? null
            : $"Pozor: {poLhute.Count} tržeb se nepodařilo odeslat déle než 48 hodin. Zkontrolujte připojení a certifikát, pak je odešlete znovu z náhledu dokladu.";
    }

    /// <summary>
    /// Trims the text fields and upper-cases Eic, so " cz12345678 " becomes "CZ12345678". The typed
    /// password is not part of this object; callers pass it separately. With no company selected,
    /// FirmaInfoId is 0, which ChybyFormulare reports.
    /// </summary>
    private EetNastaveni Formular() => new()
    {
        Id = _nacteno?.Id ?? 0,
        FirmaInfoId = SelectedCompany?.Id ?? 0,
        Zapnuto = Zapnuto,
        Prostredi = JeProdukce ? EetProstredi.Produkce : EetProstredi.Playground,
        Eic = Eic?.Trim().ToUpperInvariant(),
        IdJednotky = IdJednotky?.Trim(),
        IdPokl = IdPokl?.Trim(),
        CestaCertifikatu = CestaCertifikatu?.Trim(),
        OverovaciMod = OverovaciMod,
        HesloCertifikatuSifrovane = _nacteno?.HesloCertifikatuSifrovane
    };

    /// <summary>
    /// Collects every problem instead of stopping at the first one. When Zapnuto is false only the
    /// company check runs, so disabled settings can be saved with empty fields. The password check
    /// reads Heslo and MaUlozeneHeslo from the view model, not from n.
    /// </summary>
    private List<string> ChybyFormulare(EetNastaveni n)
    {
        var chyby = new List<string>();

        if (n.FirmaInfoId == 0)
            chyby.Add("Vyberte účtující firmu.");

        if (!n.Zapnuto)
            return chyby;

        if (!EetValidator.JePlatneEic(n.Eic))
            chyby.Add("EIČ musí mít tvar CZ a 8–10 číslic.");

        if (!EetValidator.JePlatnaJednotka(n.IdJednotky))
            chyby.Add("ID evidenční jednotky je číslo z DIS+ (1–999 999 999).");

        if (!EetValidator.JePlatnaPokladna(n.IdPokl))
            chyby.Add("Označení pokladny: 1–20 znaků bez diakritiky (písmena, číslice, mezera, . , : ; / # - _).");

        if (string.IsNullOrWhiteSpace(n.CestaCertifikatu))
            chyby.Add("Vyberte soubor certifikátu (.p12).");

        if (string.IsNullOrEmpty(Heslo) && !MaUlozeneHeslo)
            chyby.Add("Zadejte heslo k certifikátu.");

        return chyby;
    }

    [RelayCommand]
    private void VybratCertifikat()
    {
        // A missing action, or a null or empty result such as a cancelled dialog, leaves the
        // current path unchanged.
        var cesta = BrowseCertificateAction?.Invoke();
        if (!string.IsNullOrEmpty(cesta))
            CestaCertifikatu = cesta;
    }

    [RelayCommand]
    private async Task UlozitAsync()
    {
        var nastaveni = Formular();
        var chyby = ChybyFormulare(nastaveni);
        if (chyby.Count > 0)
        {
            // All messages are joined with a space into a single ErrorMessage, and nothing is
            // saved.
            ErrorMessage = string.Join(" ", chyby);
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;

            await _eet.UlozitNastaveniAsync(nastaveni, string.IsNullOrEmpty(Heslo) ? null : Heslo);
            // Later saves build their Id and encrypted password from this object.
            _nacteno = nastaveni;
            MaUlozeneHeslo = !string.IsNullOrEmpty(nastaveni.HesloCertifikatuSifrovane);
            Heslo = string.Empty;

            // The message is picked by Zapnuto first and then OverovaciMod. Disabled settings get
            // the "EET je vypnuté" text whatever the mode.
            StatusMessage = nastaveni.Zapnuto
                ? (nastaveni.OverovaciMod
                    ? "Uloženo. Pozor: v ověřovacím módu se tržby NEEVIDUJÍ — pro ostrý provoz ho vypněte."
                    : "Uloženo. Hotovostní a karetní platby se budou evidovat.")
                : "Uloženo. EET je vypnuté.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Uložení se nepovedlo: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task OveritSpojeniAsync()
    {
        var nastaveni = Formular();
        // Forces full validation even when EET is switched off in the form. The Zapnuto property
        // itself stays unchanged because nastaveni is a separate object.
        nastaveni.Zapnuto = true;

        var chyby = ChybyFormulare(nastaveni);
        if (chyby.Count > 0)
        {
            ErrorMessage = string.Join(" ", chyby);
            return;
        }

        try
        {
            OverujeSe = true;
            ErrorMessage = null;
            VysledekOvereni = "Ověřuji spojení…";

            var vysledek = await _eet.OveritSpojeniAsync(nastaveni, string.IsNullOrEmpty(Heslo) ? null : Heslo);
            // Only these two result types count as success. Any other type is shown as a failure,
            // but its description is still displayed.
            OvereniUspesne = vysledek.Typ is EetVysledekTyp.OverovaciModOk or EetVysledekTyp.Potvrzeno;

            // A null response adds no warnings. A description with two warnings becomes three
            // lines.
            var warnings = vysledek.Odpoved?.Varovani.Select(v => $"Varování: {v.Popis}") ?? Enumerable.Empty<string>();
            VysledekOvereni = string.Join(Environment.NewLine, new[] { vysledek.Popis }.Concat(warnings));
        }
        catch (Exception ex)
        {
            OvereniUspesne = false;
            VysledekOvereni = $"Ověření selhalo: {ex.Message}";
        }
        finally
        {
            OverujeSe = false;
        }
    }

    [RelayCommand]
    private async Task OdeslatCekajiciAsync()
    {
        try
        {
            var odeslano = await _eet.OdeslatCekajiciAsync();
            // After sending, the overdue-queue warning is reloaded so it reflects what is still
            // pending.
            StatusMessage = odeslano == 0 ? "Ve frontě nic nečeká." : $"Odesláno pokusů: {odeslano}.";
            await NacistStavFrontyAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Odeslání fronty selhalo: {ex.Message}";
        }
    }

    partial void OnSelectedCompanyChanged(FirmaInfo? value)
    {
        // The load is not awaited; NacistAsync catches its own exceptions. A null selection keeps
        // the previous form values.
        if (value != null)
            _ = NacistAsync(value.Id);
    }

    partial void OnJeProdukceChanged(bool value) => OnPropertyChanged(nameof(JePlayground));

    partial void OnIdJednotkyChanged(string? value)
    {
        // Warns only when the trimmed unit ID passes JePlatnaJednotka but fails
        // MaJednotkaTvarZDis. Invalid values, or values already in that shape, clear the warning;
        // ChybyFormulare reports invalid ones on save.
        Upozorneni = EetValidator.JePlatnaJednotka(value?.Trim()) && !EetValidator.MaJednotkaTvarZDis(value?.Trim())
            ? "Číslo jednotky obvykle končí číslicí 1–4 a má aspoň dvě číslice — opište ho přesně z DIS+."
            : null;
    }
}
