/*
 * Edits the program settings, VAT rates, theme and database backups. NacistNastaveniAsync copies
 * the settings row into separate properties and each VAT rate into a new DphSazba, so the form
 * never edits the loaded objects. SaveAsync builds a new Nastaveni from the fields, passes the
 * whole rate list to the service, and reloads. The theme is read from the marker file, with
 * _nacitaSe preventing it from being applied again during loading. Backups are listed, created and
 * deleted through IBackupService. A restore needs confirmation from the host, releases the
 * database through a host action, and then triggers a restart.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// Nastavení programu: výchozí hodnoty dokladů, sazby DPH, vzhled a zálohy databáze.
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IBackupService _backupService;
    private readonly IMigrationService _migrationService;
    /// <summary>
    /// The Id of the loaded settings row, sent back by SaveAsync so the update targets the same
    /// row.
    /// </summary>
    private int _nastaveniId;
    /// <summary>
    /// True only while InitializeAsync sets SelectedTheme, so OnSelectedThemeChanged does not call
    /// ChangeThemeAction during loading.
    /// </summary>
    private bool _nacitaSe;

    public Action? RestartAppAction { get; set; }
    /// <summary>
    /// Invoked just before RestoreAsync.
    /// </summary>
    public Action? ReleaseDatabaseAction { get; set; }
    /// <summary>
    /// Receives the theme name whenever the user changes SelectedTheme.
    /// </summary>
    public Action<string>? ChangeThemeAction { get; set; }
    /// <summary>Dotaz před obnovením ze zálohy; true = obnovit. Bez něj se neobnovuje.</summary>
    public Func<string, bool>? ConfirmRestoreAction { get; set; }
    /// <summary>
    /// Invoked only after RestoreAsync has returned without an exception.
    /// </summary>
    public Action? AfterRestoreRestartAction { get; set; }
    public Action? NavigateToUsersAction { get; set; }

    // Nastaveni (the form edits copies, so nothing unsaved sits on the tracked row)
    [ObservableProperty] private int _dnuSplatnosti;
    [ObservableProperty] private string _mernaJednotka = string.Empty;
    [ObservableProperty] private int _dph1;
    [ObservableProperty] private int _vychoziPocetZaznamu;

    /// <summary>
    /// Holds copies of the rates. Grid edits touch only these copies until SaveAsync passes them to
    /// the service.
    /// </summary>
    public ObservableCollection<DphSazba> VatRates { get; } = new();
    [ObservableProperty] private DphSazba? _selectedVatRate;

    /// <summary>Názvy vzhledů, které přijímá ThemeService aplikace.</summary>
    public IReadOnlyList<string> AvailableThemes { get; } = ["Klasický", "Axiora"];
    [ObservableProperty] private string _selectedTheme = "Klasický";

    public ObservableCollection<BackupInfo> Backups { get; } = new();
    [ObservableProperty] private BackupInfo? _selectedBackup;

    public SettingsViewModel(ISettingsService settingsService, IBackupService backupService, IMigrationService migrationService)
    {
        _settingsService = settingsService;
        _backupService = backupService;
        _migrationService = migrationService;
    }

    /// <summary>Backups are loaded by LoadBackupsCommand, which the navigation runs.</summary>
    public override async Task InitializeAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            await NacistNastaveniAsync();

            // The saved theme (the marker ThemeService writes) is shown without applying it again.
            var motiv = File.Exists(UserDataPaths.ThemeMarker) ? File.ReadAllText(UserDataPaths.ThemeMarker).Trim() : null;
            _nacitaSe = true;
            // A marker value found in AvailableThemes is selected as it is. A missing file or an
            // unknown value selects the first theme. For example, "Axiora" gives "Axiora" and any
            // other text gives "Klasický".
            SelectedTheme = AvailableThemes.Contains(motiv) ? motiv! : AvailableThemes[0];
            _nacitaSe = false;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Nastavení se nepodařilo načíst: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task NacistNastaveniAsync()
    {
        var n = await _settingsService.GetSettingsAsync();
        _nastaveniId = n.Id;
        DnuSplatnosti = n.DnuSplatnosti;
        MernaJednotka = n.MernaJednotka;
        Dph1 = n.Dph1;
        VychoziPocetZaznamu = n.VychoziPocetZaznamu;

        VatRates.Clear();
        // Each rate is copied field by field into a new object.
        foreach (var s in await _settingsService.GetVatRatesAsync())
            VatRates.Add(new DphSazba { Id = s.Id, Sazba = s.Sazba, Popis = s.Popis, IsActive = s.IsActive, IsDefault = s.IsDefault });
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // MernaJednotka is trimmed before saving. Id ties the update to the row that was
            // loaded.
            await _settingsService.UpdateSettingsAsync(new Nastaveni
            {
                Id = _nastaveniId,
                DnuSplatnosti = DnuSplatnosti,
                MernaJednotka = MernaJednotka.Trim(),
                Dph1 = Dph1,
                VychoziPocetZaznamu = VychoziPocetZaznamu
            });
            // The whole list is passed. Rates added with AddVatRate still have the default Id at
            // this point.
            await _settingsService.UpdateVatRatesAsync(VatRates.ToList());
            // Reloaded so the rates get their new Ids and the form holds copies again.
            await NacistNastaveniAsync();
            ShowToast("Nastavení uloženo.");
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Nastavení se nepodařilo uložit: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void AddVatRate()
    {
        // The new rate has default values and is selected so it can be edited straight away.
        var sazba = new DphSazba();
        VatRates.Add(sazba);
        SelectedVatRate = sazba;
    }

    /// <summary>Removed from the list; the service deletes it on save.</summary>
    [RelayCommand]
    private void RemoveVatRate()
    {
        if (SelectedVatRate is null)
        {
            ShowToast("Vyberte sazbu DPH.");
            return;
        }
        VatRates.Remove(SelectedVatRate);
    }

    partial void OnSelectedThemeChanged(string value)
    {
        // Applies the theme only when the change comes from the user.
        if (!_nacitaSe)
            ChangeThemeAction?.Invoke(value);
    }

    [RelayCommand]
    private void OpenUsers() => NavigateToUsersAction?.Invoke();

    [RelayCommand]
    private async Task LoadBackupsAsync()
    {
        // Does not touch IsLoading, so CreateBackupAsync can call it inside its own loading state.
        try
        {
            var zalohy = await _backupService.ListBackupsAsync();
            // The list is fetched before Clear, so a failed call leaves the previous list on
            // screen.
            Backups.Clear();
            foreach (var z in zalohy)
                Backups.Add(z);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Zálohy se nepodařilo načíst: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task CreateBackupAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // The backup is created with the reason "manual". Only the file name of the returned
            // path is shown.
            var cesta = await _backupService.CreateBackupAsync("manual");
            ShowToast($"Záloha vytvořena: {Path.GetFileName(cesta)}");
            await LoadBackupsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Zálohu se nepodařilo vytvořit: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteBackupAsync()
    {
        if (SelectedBackup is null)
        {
            ShowToast("Vyberte zálohu.");
            return;
        }

        try
        {
            await _backupService.DeleteAsync(SelectedBackup.Path);
            await LoadBackupsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Zálohu se nepodařilo smazat: {ex.Message}";
        }
    }

    /// <summary>
    /// Obnovení: dotaz s rozsahem nahrazovaných dat, uvolnění databáze, obnovení (služba si
    /// předtím sama založí zálohu „před obnovením“), restart.
    /// </summary>
    [RelayCommand]
    private async Task RestoreBackupAsync()
    {
        // Captured in a local variable so a selection change during the awaits below does not
        // change which backup is restored.
        var zaloha = SelectedBackup;
        if (zaloha is null)
        {
            ShowToast("Vyberte zálohu.");
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // The counts come from the current main database, so the confirmation shows what the
            // restore would replace.
            var info = await _migrationService.SpocitejDataKNahrazeniAsync(UserDataPaths.MainDb);
            var zprava =
                $"Obnovení ze zálohy z {zaloha.CreatedAt:g} ({zaloha.ReasonText}) NAHRADÍ všechna současná data:\n\n" +
                $"  • {info.FakturyVydane} vydaných faktur\n" +
                $"  • {info.FakturyPrijate} přijatých faktur\n" +
                $"  • {info.Adresy} adres odběratelů a dodavatelů\n" +
                "  • platby, položky, profily firem a nastavení\n\n" +
                "Před obnovením se vytvoří záloha současného stavu („před obnovením“). " +
                "Aplikace se poté restartuje.\n\n" +
                "Pokračovat?";

            // Without a confirmation action, or when the user declines, nothing is released or
            // restored.
            if (ConfirmRestoreAction == null || !ConfirmRestoreAction(zprava))
                return;

            // The database is released before the restore and the restart follows it. Both are
            // host actions.
            ReleaseDatabaseAction?.Invoke();
            await _backupService.RestoreAsync(zaloha.Path);
            AfterRestoreRestartAction?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Obnovení ze zálohy selhalo: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
