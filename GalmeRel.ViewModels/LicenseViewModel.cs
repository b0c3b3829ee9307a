/*
 * Shows the licence state and runs the licence actions: activation from a file, online activation
 * by e-mail, a trial, and deactivation. The host supplies OpenFileAction, CopyToClipboardAction
 * and RefreshPremiumAction. Every action goes through AktivovatAsync. That method runs the action,
 * which returns an error text or null. On null it reloads the state with NacistStavAsync,
 * refreshes the main window and shows a toast. NacistStavAsync reads the machine id, the current
 * licence, the validation result and this year's issued-invoice count.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// Stav licence a její aktivace (soubor .lic, online podle e-mailu, zkušební verze). Každá
/// aktivace jde přes licenční služby; platnost určuje jejich ověření.
/// </summary>
public partial class LicenseViewModel : ViewModelBase
{
    private readonly ILicenseService _licenseService;
    private readonly IOnlineLicenseService _onlineLicenseService;

    /// <summary>
    /// Returns the chosen path. A null or empty result means the dialog was cancelled, and
    /// ActivateFromFileAsync then does nothing. The same happens when the action is not set.
    /// </summary>
    public Func<string?>? OpenFileAction { get; set; }
    public Action<string>? CopyToClipboardAction { get; set; }
    /// <summary>Po změně licence překreslí prémiový stav hlavního okna (MainViewModel.RefreshPremiumAsync).</summary>
    public Func<Task>? RefreshPremiumAction { get; set; }

    [ObservableProperty] private LicenseInfo? _license;
    /// <summary>
    /// Taken from the validation result, not from whether License is non-null.
    /// </summary>
    [ObservableProperty] private bool _isValid;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _machineId = string.Empty;

    /// <summary>Issued invoices this year, counted against the free tier's limit.</summary>
    [ObservableProperty] private int _issuedInvoiceCount;

    /// <summary>
    /// Provided by the online service, and shown next to IssuedInvoiceCount.
    /// </summary>
    public int FreeTierLimit => _onlineLicenseService.FreeTierLimit;

    public LicenseViewModel(ILicenseService licenseService, IOnlineLicenseService onlineLicenseService)
    {
        _licenseService = licenseService;
        _onlineLicenseService = onlineLicenseService;
    }

    public override async Task InitializeAsync()
    {
        try
        {
            IsLoading = true;
            await NacistStavAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Stav licence se nepodařilo načíst: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task NacistStavAsync()
    {
        MachineId = _licenseService.GetMachineId();
        License = await _licenseService.GetCurrentLicenseAsync();
        var vysledek = await _licenseService.ValidateCurrentLicenseAsync();
        IsValid = vysledek.IsValid;
        // There are three cases. An invalid licence shows the validator's error. A valid licence
        // that is expiring soon shows the days left and the date, for example DaysRemaining 5
        // gives "vyprší za 5 dní". Any other valid licence shows the expiry date. The ! operator
        // relies on a valid result carrying License.
        StatusMessage = !vysledek.IsValid
            ? vysledek.ErrorMessage
            : vysledek.IsExpiringSoon
                ? $"Licence vyprší za {vysledek.License!.DaysRemaining} dní ({vysledek.License.ExpiresAt:d})."
                : $"Licence je platná do {vysledek.License!.ExpiresAt:d}.";
        // Fetched last. If this call throws, the licence properties above are already updated.
        IssuedInvoiceCount = await _onlineLicenseService.GetIssuedInvoiceCountThisYearAsync();
    }

    [RelayCommand]
    private async Task ActivateFromFileAsync()
    {
        var cesta = OpenFileAction?.Invoke();
        // Null is a cancelled dialog.
        if (string.IsNullOrEmpty(cesta)) return;

        await AktivovatAsync(async () =>
        {
            // The whole file is read as text and passed to the service. Read errors are caught in
            // AktivovatAsync.
            var vysledek = await _licenseService.ActivateLicenseAsync(await File.ReadAllTextAsync(cesta));
            return vysledek.IsValid ? null : vysledek.ErrorMessage;
        });
    }

    [RelayCommand]
    private async Task ActivateOnlineAsync()
    {
        // An empty or whitespace-only e-mail is rejected before any service call. The error is set
        // directly because AktivovatAsync never runs.
        if (string.IsNullOrWhiteSpace(Email))
        {
            ErrorMessage = "Zadejte e-mail, na který byla licence zakoupena.";
            return;
        }

        await AktivovatAsync(async () =>
        {
            // The e-mail is trimmed. The machine id is asked from the licence service again rather
            // than read from the MachineId property.
            var vysledek = await _onlineLicenseService.ActivateOnlineAsync(Email.Trim(), _licenseService.GetMachineId());
            // Used when the service reports failure without any error text.
            return vysledek.Success ? null : vysledek.Error ?? "Aktivace se nezdařila.";
        });
    }

    [RelayCommand]
    private async Task ActivateTrialAsync()
    {
        await AktivovatAsync(async () =>
        {
            var vysledek = await _licenseService.ActivateTrialAsync();
            return vysledek.IsValid ? null : vysledek.ErrorMessage;
        });
    }

    [RelayCommand]
    private async Task DeactivateAsync()
    {
        await AktivovatAsync(async () =>
        {
            // Deactivation returns no error text, so only an exception counts as a failure.
            await _licenseService.DeactivateLicenseAsync();
            return null;
        });
    }

    [RelayCommand]
    private void CopyMachineId()
    {
        // Nothing is copied before NacistStavAsync has filled MachineId.
        if (string.IsNullOrEmpty(MachineId)) return;
        CopyToClipboardAction?.Invoke(MachineId);
        ShowToast("ID počítače zkopírováno.");
    }

    /// <summary>
    /// Runs one licence action (returning its error, or null on success), then shows the state
    /// the services now report.
    /// </summary>
    private async Task AktivovatAsync(Func<Task<string?>> akce)
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            var chyba = await akce();
            // When the action reports an error, the method returns before reloading, so the state
            // shown stays as it was.
            if (chyba != null)
            {
                ErrorMessage = chyba;
                return;
            }
            await NacistStavAsync();
            // Awaited after the reload, so the main window sees the new licence state.
            if (RefreshPremiumAction != null) await RefreshPremiumAction();
            // The wording depends on whether a licence exists after the reload. After deactivation
            // License is null, which gives "deaktivována".
            ShowToast(License is null ? "Licence deaktivována." : "Licence aktivována.");
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
