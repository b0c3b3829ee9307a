/*
 * Acts as the application shell: it copies the navigation service's current view and back state
 * into bindable properties whenever the service raises CurrentViewChanged, and derives the header
 * title from the view's type. At startup it runs the update check, the licence check and the ad
 * load one after another. Ads come from the ads service, and one banner is drawn by weighted
 * random choice; RotateAd later draws again from the cached list without a server call. The
 * navigation commands hand host-supplied delegates (file pickers, clipboard, restart, theme) to
 * the target view model through NavigateTo's configure callback.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private readonly INavigationService _navigation;
    private readonly IUpdateService _updateService;
    private readonly IAdsService _adsService;
    private readonly IOnlineLicenseService _licenseService;

    public UpdateDialogViewModel UpdateDialog { get; }

    [ObservableProperty]
    private ViewModelBase _currentView;

    [ObservableProperty]
    private string _currentViewTitle = "Doklady";

    [ObservableProperty]
    private string _applicationTitle = "Zaúčto";

    [ObservableProperty]
    private bool _canGoBack;

    public string AppVersion { get; } =
        "v" + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0");

    [ObservableProperty]
    private ObservableCollection<AdBanner> _activeAds = new();

    [ObservableProperty]
    private AdBanner? _currentAd;

    [ObservableProperty]
    private string _stripeCheckoutUrl = string.Empty;

    [ObservableProperty]
    private string _productPageUrl = "https://vendor.example/new/aplikace/galmerel";

    [ObservableProperty]
    private bool _isPremium;

    private readonly Random _rotationRandom = new();

    public MainViewModel(
        INavigationService navigation,
        IUpdateService updateService,
        IAdsService adsService,
        IOnlineLicenseService licenseService,
        UpdateDialogViewModel updateDialog)
    {
        _navigation = navigation;
        _updateService = updateService;
        _adsService = adsService;
        _licenseService = licenseService;
        UpdateDialog = updateDialog;

        // The handler is the only place CurrentView and CanGoBack are assigned. UpdateTitle runs
        // last because it switches on the CurrentView value set just before it.
        _navigation.CurrentViewChanged += () =>
        {
            CurrentView = _navigation.CurrentView;
            CanGoBack = _navigation.CanGoBack;
            UpdateTitle();
        };
    }

    /// <summary>
    /// These run in sequence. RefreshPremiumAsync catches its own exceptions, but this method does
    /// not catch exceptions from CheckAsync or LoadAdsAsync.
    /// </summary>
    public override async Task InitializeAsync()
    {
        await UpdateDialog.CheckAsync();
        await RefreshPremiumAsync();
        await LoadAdsAsync();
    }

    public async Task LoadAdsAsync()
    {
        var payload = await _adsService.GetActiveAsync();
        // When ads are globally disabled, only the list and current banner are cleared.
        // StripeCheckoutUrl and ProductPageUrl keep whatever values they already had.
        if (!payload.GlobalEnabled)
        {
            ActiveAds = new ObservableCollection<AdBanner>();
            CurrentAd = null;
            return;
        }

        ActiveAds = new ObservableCollection<AdBanner>(payload.Ads);
        StripeCheckoutUrl = payload.StripeCheckoutUrl;
        // A blank or whitespace URL from the server keeps the existing product page URL, which is
        // the field default on first load. StripeCheckoutUrl, by contrast, is always overwritten.
        if (!string.IsNullOrWhiteSpace(payload.ProductPageUrl))
            ProductPageUrl = payload.ProductPageUrl;

        // Passing null excludes nothing, so every loaded banner can be chosen on a fresh load.
        CurrentAd = PickWeightedAd(null);
    }

    /// <summary>Zobrazí další reklamu bez načítání ze serveru.</summary>
    public void RotateAd() => CurrentAd = ActiveAds.Count switch
    {
        0 => null,
        1 => ActiveAds[0],
        _ => PickWeightedAd(CurrentAd)
    };

    /// <summary>
    /// Any weight of zero or less counts as 1. For example, weights 3, 0 and 1 give a total of 5.
    /// Next(5) returns 0 to 4: rolls 0 to 2 pick the first ad, 3 picks the second, and 4 picks the
    /// third.
    /// </summary>
    private AdBanner? PickWeightedAd(AdBanner? avoid)
    {
        if (ActiveAds.Count == 0) return null;

        var alternatives = ActiveAds.ToList();
        // The avoided banner, matched with ==, is dropped only when there is more than one entry,
        // so a single-ad list can still return it.
        if (avoid != null && alternatives.Count > 1)
            alternatives.RemoveAll(a => a == avoid);

        var totalWeight = alternatives.Sum(a => a.Weight > 0 ? a.Weight : 1);
        if (totalWeight <= 0) return alternatives[0];

        // The roll is always below totalWeight, so the running sum in the loop reaches past it at
        // some entry.
        var roll = _rotationRandom.Next(totalWeight);
        var acc = 0;
        foreach (var ad in alternatives)
        {
            acc += ad.Weight > 0 ? ad.Weight : 1;
            if (roll < acc) return ad;
        }

        return alternatives[^1];
    }

    /// <summary>
    /// Any exception from the licence check is treated as no valid licence, so a failed check never
    /// leaves IsPremium set to true.
    /// </summary>
    public async Task RefreshPremiumAsync()
    {
        try
        {
            IsPremium = await _licenseService.HasValidLicenseAsync();
        }
        catch
        {
            IsPremium = false;
        }
    }

    public async Task ReportBannerClickAsync()
    {
        // Copying CurrentAd into a local means a rotation during the await does not change which
        // banner's Id is reported. Banners with no positive Id are never reported.
        var ad = CurrentAd;
        if (ad is null or { Id: <= 0 })
            return;

        try
        {
            await _adsService.ReportClickAsync(ad.Id);
        }
        catch
        {
            // best effort
        }
    }

    [RelayCommand]
    private void NavigateToDashboard() => _navigation.NavigateTo<DashboardViewModel>();

    [RelayCommand]
    private void NavigateToAddressBook() => _navigation.NavigateTo<AddressBookViewModel>();

    public Action<string>? ChangeThemeAction { get; set; }

    [RelayCommand]
    private void NavigateToSettings() => _navigation.NavigateTo<SettingsViewModel>(vm =>
    {
        // Restarting starts a new process from the current executable, then exits this one with
        // code 0. If ProcessPath is null, the action does nothing.
        vm.RestartAppAction = () =>
        {
            var exePath = Environment.ProcessPath;
            if (exePath != null)
            {
                System.Diagnostics.Process.Start(exePath);
                Environment.Exit(0);
            }
        };
        // The lambda reads ChangeThemeAction when it is invoked, so a theme handler assigned after
        // navigation still takes effect.
        vm.ChangeThemeAction = theme => ChangeThemeAction?.Invoke(theme);
        vm.NavigateToUsersAction = () => _navigation.NavigateTo<UserManagementViewModel>();
    });

    public Func<byte[]?>? BrowseImageAction { get; set; }

    [RelayCommand]
    private void NavigateToCompanyProfile() => _navigation.NavigateTo<CompanyProfileViewModel>(vm =>
    {
        // This copies the delegate's value at navigation time. Assigning BrowseImageAction later
        // does not reach a view model that is already configured.
        vm.BrowseImageAction = BrowseImageAction;
    });

    [RelayCommand]
    private void NavigateToWarehouse() => _navigation.NavigateTo<WarehouseViewModel>();

    [RelayCommand]
    private void NavigateToPayments() => _navigation.NavigateTo<PaymentOverviewViewModel>();

    public Action? ReleaseDatabaseAction { get; set; }

    [RelayCommand]
    private void NavigateToImport() => _navigation.NavigateTo<ImportViewModel>(vm =>
    {
        // When no release action is set, the import view model keeps its own value instead of
        // receiving null.
        if (ReleaseDatabaseAction != null)
            vm.ReleaseDatabaseAction = ReleaseDatabaseAction;
    });

    public Func<string?>? BrowseCsvFileAction { get; set; }

    [RelayCommand]
    private void NavigateToBankImport() => _navigation.NavigateTo<BankImportViewModel>(vm =>
    {
        vm.BrowseFileAction = BrowseCsvFileAction;
    });

    [RelayCommand]
    private void NavigateToAuditLog() => _navigation.NavigateTo<AuditLogViewModel>();

    [RelayCommand]
    private void NavigateToVatControlStatement() => _navigation.NavigateTo<VatControlStatementViewModel>();

    [RelayCommand]
    private void NavigateToPohodaExport() => _navigation.NavigateTo<PohodaExportViewModel>();

    [RelayCommand]
    private void NavigateToUsers() => _navigation.NavigateTo<UserManagementViewModel>();

    [RelayCommand]
    private void NavigateToEetSettings() => _navigation.NavigateTo<EetSettingsViewModel>();

    public Func<string?>? OpenLicenseFileAction { get; set; }
    public Action<string>? CopyToClipboardAction { get; set; }

    [RelayCommand]
    private void NavigateToLicense() => _navigation.NavigateTo<LicenseViewModel>(vm =>
    {
        vm.OpenFileAction = OpenLicenseFileAction;
        vm.CopyToClipboardAction = CopyToClipboardAction;
        // Passing the method group lets the licence view recompute IsPremium here after a licence
        // change.
        vm.RefreshPremiumAction = RefreshPremiumAsync;
    });

    [RelayCommand]
    private void OpenDocumentation() => _navigation.NavigateTo<DocumentationViewModel>();

    public Action? ShowReportIssueDialogAction { get; set; }

    /// <summary>
    /// If the host has not set the dialog action, the command does nothing.
    /// </summary>
    [RelayCommand]
    private void OpenReportIssue() => ShowReportIssueDialogAction?.Invoke();

    [RelayCommand]
    private void GoBack() => _navigation.GoBack();

    /// <summary>
    /// The switch matches on the runtime type. Views reached by other means, such as the invoice
    /// editor, get their titles too, because the handler calls this on every view change.
    /// </summary>
    private void UpdateTitle()
    {
        // Views not listed here show "GalmeRel", so a new section needs its own entry.
        CurrentViewTitle = CurrentView switch
        {
            DashboardViewModel => "Přehled dokladů",
            AddressBookViewModel => "Adresář",
            SettingsViewModel => "Nastavení",
            CompanyProfileViewModel => "Účtující firmy",
            InvoiceEditorViewModel => "Editor dokladu",
            InvoicePreviewViewModel => "Náhled dokladu",
            WarehouseViewModel => "Sklad",
            PaymentOverviewViewModel => "Přehled plateb",
            ImportViewModel => "Import dat",
            AuditLogViewModel => "Protokol akcí",
            UserManagementViewModel => "Správa uživatelů",
            InvoiceRecapViewModel => "Rekapitulace",
            InvoiceSummaryViewModel => "Soupis faktur",
            LicenseViewModel => "Licence",
            BankImportViewModel => "Import bankovních výpisů",
            VatControlStatementViewModel => "Kontrolní hlášení DPH",
            PohodaExportViewModel => "Pohoda XML export",
            DocumentationViewModel => "Dokumentace",
            EetSettingsViewModel => "Nastavení EET",
            _ => "GalmeRel"
        };
    }
}
