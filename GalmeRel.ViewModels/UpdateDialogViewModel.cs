/*
 * Drives an update dialog through an update service. CheckAsync fetches release info, compares it
 * with the running version and, when it is newer, fills the bindable properties and sets
 * IsVisible. UpdateCommand then downloads the package with percent progress and passes the zip
 * path to LaunchUpdaterAction. The private _updateInfo field links these calls: only a successful
 * check sets it, and UpdateAsync does nothing until then.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Services;

namespace GalmeRel.ViewModels;

public partial class UpdateDialogViewModel : ObservableObject
{
    private readonly IUpdateService _updateService;
    /// <summary>
    /// Release found by the last successful check. It stays null until then, and later checks that
    /// find nothing do not clear it.
    /// </summary>
    private UpdateInfo? _updateInfo;

    public UpdateDialogViewModel(IUpdateService updateService)
    {
        _updateService = updateService;
    }

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private string _newVersion = string.Empty;

    [ObservableProperty]
    private string _currentVersion = string.Empty;

    [ObservableProperty]
    private string _changelog = string.Empty;

    [ObservableProperty]
    private bool _isMandatory;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private int _downloadProgress;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isChecking;

    [ObservableProperty]
    private string _lastCheckMessage = string.Empty;

    /// <summary>
    /// Called after download completes with path to updater zip, so the UI layer can
    /// launch the updater.
    /// </summary>
    public Action<string>? LaunchUpdaterAction { get; set; }

    /// <summary>Checks for an update and raises IsVisible when a newer version exists.</summary>
    public async Task CheckAsync()
    {
        // A second call while a check is running returns at once, and the finally block clears the
        // flag on every exit path.
        if (IsChecking) return;
        IsChecking = true;
        LastCheckMessage = "Kontroluji aktualizace…";
        try
        {
            CurrentVersion = _updateService.CurrentVersion;
            var info = await _updateService.CheckForUpdateAsync();

            // An empty version means the application is already up to date.
            if (info != null && string.IsNullOrWhiteSpace(info.Version))
            {
                LastCheckMessage = $"Máte nejnovější verzi ({CurrentVersion}).";
                return;
            }

            if (info == null)
            {
                LastCheckMessage = "Nepodařilo se kontaktovat server aktualizací.";
                return;
            }

            if (!_updateService.IsNewerVersion(info))
            {
                LastCheckMessage = $"Máte nejnovější verzi ({CurrentVersion}).";
                return;
            }

            _updateInfo = info;
            NewVersion = info.Version;
            Changelog = info.Changelog;
            IsMandatory = info.Mandatory;
            IsVisible = true;
            LastCheckMessage = $"K dispozici je nová verze {info.Version}.";
        }
        catch (Exception ex)
        {
            LastCheckMessage = $"Chyba kontroly: {ex.Message}";
        }
        finally
        {
            IsChecking = false;
        }
    }

    [RelayCommand]
    private async Task CheckNow()
    {
        await CheckAsync();
    }

    [RelayCommand]
    private async Task UpdateAsync()
    {
        // Without a prior successful check there is nothing to download, so the command returns
        // without doing anything.
        if (_updateInfo == null) return;

        try
        {
            IsDownloading = true;
            StatusMessage = "Stahuji aktualizaci...";
            DownloadProgress = 0;

            // A reported value of 42 sets DownloadProgress to 42 and shows 42 in the status text.
            var progress = new Action<int>(p =>
            {
                DownloadProgress = p;
                StatusMessage = $"Stahuji... {p} %";
            });

            var zipPath = await _updateService.DownloadUpdateAsync(_updateInfo, progress);

            StatusMessage = "Instaluji aktualizaci...";

            // Hand the downloaded package off to the UI layer, which launches the updater.
            LaunchUpdaterAction?.Invoke(zipPath);
        }
        catch (Exception ex)
        {
            StatusMessage = "Chyba při aktualizaci: " + ex.Message;
            // IsDownloading is cleared only on failure. After a successful download it stays set.
            IsDownloading = false;
        }
    }

    [RelayCommand]
    private void Skip()
    {
        if (IsMandatory) return; // Povinná aktualizace nelze přeskočit.
        IsVisible = false;
    }
}
