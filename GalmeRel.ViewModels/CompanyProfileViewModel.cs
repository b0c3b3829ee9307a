/*
 * Backs the company profile screen. LoadAsync fills Companies, and selecting a company starts
 * loading its VAT turnover and warnings. Add or Edit puts an unsaved FirmaInfo into EditingCompany
 * and sets IsEditing. The form's ARES and image commands then change that object in place and
 * raise PropertyChanged for EditingCompany so the bindings reread it. SaveAsync validates the
 * form, derives the IBAN, writes through ICompanyService, reloads the list and reselects the saved
 * company. Deleting takes two steps: Delete shows a confirmation, and ConfirmDeleteAsync performs
 * it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Helpers;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// Účtující firmy: seznam, založení, úprava a smazání; údaje z ARES, účet a IBAN, finanční úřad,
/// logo, podpis a razítko; obrat vybrané firmy vůči limitu pro registraci k DPH.
/// </summary>
public partial class CompanyProfileViewModel : ViewModelBase
{
    private readonly ICompanyService _companyService;
    private readonly IAresLookupService _aresService;
    private readonly ISpaydService _spaydService;
    private readonly IVatMonitorService _vatMonitorService;
    // IBAN odvozený z účtu upravované firmy před úpravou; takový IBAN jde s účtem.
    private string? _ibanPuvodnihoUctu;

    /// <summary>Výběr obrázku; null = zrušeno nebo nečitelný soubor.</summary>
    public Func<byte[]?>? BrowseImageAction { get; set; }

    public ObservableCollection<FirmaInfo> Companies { get; } = new();

    /// <summary>
    /// Changing the selection starts the turnover load through OnSelectedCompanyChanged.
    /// </summary>
    [ObservableProperty] private FirmaInfo? _selectedCompany;
    [ObservableProperty] private bool _isEditing;
    /// <summary>
    /// The object the form binds to: a new company or a copy of the selected one, and null when not
    /// editing.
    /// </summary>
    [ObservableProperty] private FirmaInfo? _editingCompany;
    [ObservableProperty] private bool _isDeleteConfirmVisible;
    [ObservableProperty] private bool _isAresLoading;
    [ObservableProperty] private string? _aresStatusMessage;
    [ObservableProperty] private bool _aresStatusIsError;

    /// <summary>Letošní zdanitelný obrat vybrané firmy (IVatMonitorService); null = žádná firma.</summary>
    [ObservableProperty] private VatMonitorResult? _obratDph;
    /// <summary>Varování a termíny k obratu, po řádcích; null = není co hlásit.</summary>
    [ObservableProperty] private string? _upozorneniObratu;

    public IReadOnlyList<FinancniUrad> FinancniUrady => FinancniUrad.Vsechny;
    public IReadOnlyList<SubjektTyp> SubjektTypy { get; } = Enum.GetValues<SubjektTyp>();
    public IReadOnlyList<DphStatus> DphStatusy { get; } = Enum.GetValues<DphStatus>();
    public IReadOnlyList<ZpusobUcetnictvi> ZpusobyUcetnictvi { get; } = Enum.GetValues<ZpusobUcetnictvi>();

    public CompanyProfileViewModel(ICompanyService companyService, IAresLookupService aresService, ISpaydService spaydService,
        IVatMonitorService vatMonitorService)
    {
        _companyService = companyService;
        _aresService = aresService;
        _spaydService = spaydService;
        _vatMonitorService = vatMonitorService;
    }

    /// <summary>
    /// The task is discarded, so NacistObratAsync catches its own exceptions. Clearing the
    /// selection also clears the turnover and warnings.
    /// </summary>
    partial void OnSelectedCompanyChanged(FirmaInfo? value) => _ = NacistObratAsync(value);

    private async Task NacistObratAsync(FirmaInfo? firma)
    {
        try
        {
            var o = firma is null ? null : await _vatMonitorService.CalculateYearTurnoverAsync(firma.Id);
            ObratDph = o;
            UpozorneniObratu = o is null ? null : Upozorneni(o);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při výpočtu obratu: {ex.Message}";
        }
    }

    /// <summary>
    /// Only one limit line is shown, with precedence immediate limit, then annual limit, then the
    /// 80/90 % warning. The percentage line needs JeVarovani80 and shows 90 when JeVarovani90 also
    /// holds. The registration and missing-rate lines are independent of it. Returns null when no
    /// line applies.
    /// </summary>
    private static string? Upozorneni(VatMonitorResult o)
    {
        var radky = new List<string>();
        if (o.PrekrocenOkamzityLimit)
            radky.Add($"Okamžitý limit 2 536 500 Kč překročen {o.DatumPrekroceniOkamziteho:d. M. yyyy}.");
        else if (o.PrekrocenRocniLimit)
            radky.Add($"Roční limit 2 000 000 Kč překročen {o.DatumPrekroceniRocniho:d. M. yyyy}.");
        else if (o.JeVarovani80)
            radky.Add($"Obrat přesáhl {(o.JeVarovani90 ? 90 : 80)} % limitu pro registraci k DPH.");
        if (o.PlatcemOd is { } od)
            radky.Add($"Plátcem DPH od {od:d. M. yyyy}, přihlášku k registraci podejte do {o.LhutaPrihlasky:d. M. yyyy}.");
        if (o.PocetBezKurzu > 0)
            radky.Add($"Bez kurzu nezapočteno faktur: {o.PocetBezKurzu}.");
        return radky.Count == 0 ? null : string.Join(Environment.NewLine, radky);
    }

    public override Task InitializeAsync() => LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            var firmy = await _companyService.GetAllAsync();
            // The list is cleared and refilled with freshly fetched objects. A previously selected
            // object is therefore not in the new list, which is why SaveAsync reselects by Id.
            Companies.Clear();
            foreach (var f in firmy)
                Companies.Add(f);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při načítání firem: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>A new company starts numbering at 1, as the welcome wizard's does.</summary>
    [RelayCommand]
    private void Add()
    {
        _ibanPuvodnihoUctu = null;
        // Id stays 0, which makes SaveAsync create rather than update. With no original IBAN
        // recorded, a blank IBAN is derived from the account at save.
        EditingCompany = new FirmaInfo { FakturaPred = "", FakturaCislo = 1, FakturaPo = "", VsTyp = "cislo" };
        IsEditing = true;
    }

    [RelayCommand]
    private void Edit()
    {
        if (SelectedCompany is null)
        {
            ShowToast("Nejprve vyberte firmu ze seznamu.");
            return;
        }

        // The form edits a copy, so the listed company stays untouched until the save succeeds.
        var f = SelectedCompany;
        // The IBAN derived from the account as loaded, before any edits. For example, if the
        // stored IBAN equals this value and the user changes the account, SaveAsync derives a new
        // IBAN from the new account. An IBAN typed by hand that differs from this value is kept.
        _ibanPuvodnihoUctu = _spaydService.ConvertToIban(f.Ucet, f.KodBanky);
        // Id is copied so the save updates the same record.
        EditingCompany = new FirmaInfo
        {
            Id = f.Id, Nazev = f.Nazev, Provozovna = f.Provozovna, Ulice = f.Ulice, Mesto = f.Mesto, Psc = f.Psc,
            Ico = f.Ico, Dic = f.Dic, Email = f.Email, Telefon = f.Telefon, Web = f.Web,
            Banka = f.Banka, Ucet = f.Ucet, KodBanky = f.KodBanky, Iban = f.Iban,
            FakturaPred = f.FakturaPred, FakturaCislo = f.FakturaCislo, FakturaPo = f.FakturaPo,
            VsTyp = f.VsTyp, VsPred = f.VsPred, VsCislo = f.VsCislo, VychoziKs = f.VychoziKs,
            SubjektTyp = f.SubjektTyp, DphStatus = f.DphStatus, SpisovaZnacka = f.SpisovaZnacka, Rejstrik = f.Rejstrik,
            KodFinancnihoUradu = f.KodFinancnihoUradu, DatumRegistraceDph = f.DatumRegistraceDph,
            ObratProDph = f.ObratProDph, ZpusobUcetnictvi = f.ZpusobUcetnictvi,
            LogoData = f.LogoData, PodpisData = f.PodpisData, RazitkoData = f.RazitkoData
        };
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var firma = EditingCompany;
        if (firma is null) return;
        // Checks run in order: name, then account. Each failure returns with the form still open
        // and EditingCompany unchanged.
        if (string.IsNullOrWhiteSpace(firma.Nazev))
        {
            ShowToast("Název je povinný.");
            return;
        }

        // Only the validity flag and the message are used.
        var (valid, _, msg) = BankAccountValidator.Validate(firma.Ucet, firma.KodBanky);
        if (!valid)
        {
            ErrorMessage = $"Neplatné číslo účtu: {msg}";
            return;
        }
        // IBAN left blank, or derived from the account before the edit, is derived from the Czech account.
        if (string.IsNullOrWhiteSpace(firma.Iban) || firma.Iban == _ibanPuvodnihoUctu)
            firma.Iban = _spaydService.ConvertToIban(firma.Ucet, firma.KodBanky);

        // Persistence starts only after validation and IBAN derivation. If it fails, the error is
        // shown and the form stays open with the edits.
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // Id 0 means a new record. EF sets the generated key on firma during the save, so the
            // reselect by firma.Id below also works for new companies.
            if (firma.Id == 0)
                await _companyService.CreateAsync(firma);
            else
                await _companyService.UpdateAsync(firma);

            IsEditing = false;
            EditingCompany = null;
            await LoadAsync();
            // Selecting the saved company also reloads its turnover.
            SelectedCompany = Companies.FirstOrDefault(c => c.Id == firma.Id);
            ShowToast("Firma uložena.");
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při ukládání: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        EditingCompany = null;
        // The ARES status is reset so the next edit starts without the old message.
        AresStatusMessage = null;
        AresStatusIsError = false;
    }

    [RelayCommand]
    private async Task NacistZAresAsync()
    {
        // IsAresLoading blocks a second lookup while one is still running.
        if (EditingCompany is null || IsAresLoading) return;

        var ico = EditingCompany.Ico?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(ico))
        {
            AresStatusMessage = "Nejdřív vyplňte IČO.";
            AresStatusIsError = true;
            return;
        }

        IsAresLoading = true;
        AresStatusMessage = "Hledám v ARES…";
        AresStatusIsError = false;
        try
        {
            // The lookup returns either company data or an error text. Null data with no text
            // falls back to a generic message.
            var (info, error) = await _aresService.LookupAsync(ico);
            if (info is null)
            {
                AresStatusMessage = error ?? "ARES lookup selhal.";
                AresStatusIsError = true;
                return;
            }

            AresAddressApplier.Apply(info, EditingCompany);
            AresStatusMessage = info.JePlatceDph
                ? $"✓ {info.Nazev} — plátce DPH"
                : $"✓ {info.Nazev} — není plátce DPH";
            // Apply changed the same object, so the form is told to read it again.
            OnPropertyChanged(nameof(EditingCompany));
        }
        catch (Exception ex)
        {
            AresStatusMessage = $"Chyba: {ex.Message}";
            AresStatusIsError = true;
        }
        finally
        {
            IsAresLoading = false;
        }
    }

    /// <summary>Obrázek do formuláře: "Logo", "Podpis" nebo "Razitko".</summary>
    [RelayCommand]
    private void BrowseImage(string druh)
    {
        if (EditingCompany is null) return;
        // With no action set, data is null and nothing changes.
        var data = BrowseImageAction?.Invoke();
        // Null or empty (cancelled dialog) keeps the current image.
        if (data is not { Length: > 0 }) return;
        NastavitObrazek(druh, data);
    }

    [RelayCommand]
    private void RemoveImage(string druh)
    {
        if (EditingCompany is null) return;
        NastavitObrazek(druh, null);
    }

    /// <summary>
    /// An unknown druh changes nothing and raises no notification. A known one raises
    /// PropertyChanged for EditingCompany so bindings through it reread the images.
    /// </summary>
    private void NastavitObrazek(string druh, byte[]? data)
    {
        switch (druh)
        {
            case "Logo": EditingCompany!.LogoData = data; break;
            case "Podpis": EditingCompany!.PodpisData = data; break;
            case "Razitko": EditingCompany!.RazitkoData = data; break;
            default: return;
        }
        OnPropertyChanged(nameof(EditingCompany));
    }

    [RelayCommand]
    private void Delete()
    {
        if (SelectedCompany is null)
        {
            ShowToast("Nejprve vyberte firmu ze seznamu.");
            return;
        }
        // Only shows the confirmation; the deletion itself happens in ConfirmDeleteAsync.
        IsDeleteConfirmVisible = true;
    }

    /// <summary>Invoices of a deleted company stay, with the company link cleared.</summary>
    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        // The confirmation is hidden first, so it closes even when no company is selected or the
        // deletion fails.
        IsDeleteConfirmVisible = false;
        if (SelectedCompany is null) return;

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            await _companyService.DeleteAsync(SelectedCompany.Id);
            // The name comes from the in-memory object, which is still available after the row is
            // deleted.
            ShowToast($"Firma {SelectedCompany.Nazev} byla smazána.");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při mazání: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelDelete()
    {
        IsDeleteConfirmVisible = false;
    }
}
