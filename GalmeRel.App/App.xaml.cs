using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using GalmeRel.Data;
using GalmeRel.Data.Services;
using GalmeRel.App.Services;
using GalmeRel.App.Views;
using GalmeRel.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GalmeRel.App;

public partial class App : Application
{
    public static IServiceProvider Services { get; private set; } = null!;

    // Currently logged-in user
    public static Uzivatel? CurrentUser { get; set; }

    /// <summary>
    /// Handlers are attached before anything else, so failures during DI setup and database init
    /// are logged.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Global exception handler
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // Setup DI — data v uživatelské složce (UserDataPaths.Root, %LOCALAPPDATA%).
        // Jednorázově zkopíruje starou databázi z instalační složky
        // (C:\Program Files\Galrevel\, kde aplikace nemá zápis) do nového místa.
        UserDataPaths.MigrateFromBaseDirectoryIfNeeded();

        var services = new ServiceCollection();

        // Ukázková data (zapnutá z přihlášení) mají vlastní databázi.
        var dbPath = UserDataPaths.IsDemoMode ? UserDataPaths.DemoDb : UserDataPaths.MainDb;
        services.AddDbContext<AppDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Scoped);

        // Services
        services.AddSingleton<VatCalculator>();
        services.AddSingleton<InvoiceNumberGenerator>();
        services.AddSingleton<PeriodFilter>();
        services.AddSingleton<IDocumentTitleService, DocumentTitleService>();
        services.AddSingleton<ISpaydService, SpaydService>();
        services.AddSingleton<IQrCodeService, QrCodeService>();
        services.AddTransient<IInvoiceService, EfInvoiceService>();
        services.AddTransient<IPaymentService, EfPaymentService>();
        services.AddTransient<IAddressBookService, EfAddressBookService>();
        services.AddTransient<ICompanyService, EfCompanyService>();
        services.AddTransient<ISettingsService, EfSettingsService>();
        services.AddTransient<IWarehouseService, EfWarehouseService>();
        services.AddTransient<IAuditService, EfAuditService>();
        services.AddTransient<IBankImportService, EfBankImportService>();
        services.AddTransient<IVatMonitorService, EfVatMonitorService>();
        services.AddTransient<IVatControlStatementService, EfVatControlStatementService>();
        services.AddTransient<IPohodaExportService, EfPohodaExportService>();
        // Singleton, so the daily check and manual backups share one instance.
        services.AddSingleton<IBackupService, SqliteBackupService>();
        services.AddTransient<IOnlineLicenseService, OnlineLicenseService>();
        services.AddTransient<ILicenseRefreshService, OnlineLicenseService>();
        services.AddTransient<IAuthService, EfAuthService>();
        services.AddTransient<ILicenseService, EfLicenseService>();
        services.AddSingleton<IMigrationService, DesktopMigrationService>();
        services.AddSingleton<IUpdateService, HttpUpdateService>();
        services.AddSingleton<IAdsService, HttpAdsService>();
        services.AddSingleton<IAresLookupService, HttpAresLookupService>();
        services.AddSingleton<ICnbRateService, CnbRateService>(); // kurzy ČNB (výpočet + EET)
        // EET (Evidence tržeb) — spojení s FÚ
        services.AddSingleton<Core.Eet.IEetTransport, Core.Eet.HttpEetTransport>();
        services.AddSingleton<Core.Eet.IEetKlient, Core.Eet.EetKlient>();
        services.AddSingleton<ISecretProtector, DpapiSecretProtector>();
        // Jeden sdílený worker: odesílá frontu ihned po startu, pak každou minutu
        // a hned po signálu nové tržby.
        services.AddSingleton<EetFrontaWorker>();
        // Resolves the already registered worker, so the signal interface and the worker are one
        // instance. A separate registration would create a second worker.
        services.AddSingleton<IEetFrontaSignal>(sp => sp.GetRequiredService<EetFrontaWorker>());
        services.AddTransient<IEetService, EfEetService>();
        services.AddSingleton<ThemeService>();

        // Navigation
        services.AddSingleton<INavigationService, NavigationService>();

        // Shared dialog viewmodels (must be singleton - same instance for binding and dialog result)
        services.AddSingleton<UpdateDialogViewModel>();

        // ViewModels
        services.AddTransient<MainViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<InvoiceEditorViewModel>();
        services.AddTransient<InvoiceLineItemViewModel>();
        services.AddTransient<AddressBookViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<CompanyProfileViewModel>();
        services.AddTransient<PaymentDialogViewModel>();
        services.AddTransient<InvoicePreviewViewModel>();
        services.AddTransient<InvoiceRecapViewModel>();
        services.AddTransient<InvoiceSummaryViewModel>();
        services.AddTransient<WarehouseViewModel>();
        services.AddTransient<PaymentOverviewViewModel>();
        services.AddTransient<ImportViewModel>();
        services.AddTransient<AuditLogViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<UserManagementViewModel>();
        services.AddTransient<LicenseViewModel>();
        services.AddTransient<BankImportViewModel>();
        services.AddTransient<VatControlStatementViewModel>();
        services.AddTransient<PohodaExportViewModel>();
        services.AddTransient<WelcomeWizardViewModel>();
        services.AddTransient<ReportIssueDialogViewModel>();
        services.AddTransient<DocumentationViewModel>();
        services.AddTransient<CustomerEditDialogViewModel>();
        services.AddTransient<EetSettingsViewModel>();
        // The factory returns a new transient dialog viewmodel on each call, so every dialog gets
        // fresh state.
        services.AddSingleton<Func<CustomerEditDialogViewModel>>(sp => () => sp.GetRequiredService<CustomerEditDialogViewModel>());
        services.AddSingleton<Func<PaymentDialogViewModel>>(sp => () => sp.GetRequiredService<PaymentDialogViewModel>());

        // Built once, and the static provider is used from every window and background task.
        Services = services.BuildServiceProvider();

        // Ensure database is created + migrate schema
        try
        {
            using var scope = Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Creates the schema only when the database is missing. Existing tables are left as
            // they are, which is why the upgrader runs next.
            db.Database.EnsureCreated();

            // Dopl\u0148 sloupce p\u0159idan\u00e9 v pozd\u011bj\u0161\u00edch verz\u00edch (EnsureCreated nep\u0159id\u00e1v\u00e1
            // sloupce do existuj\u00edc\u00ed tabulky -> bez toho hl\u00e1s\u00ed import: no such column SazebniSkupinaId).
            try { SchemaUpgrader.Upgrade(db); }
            catch (Exception upgEx) { LogError("Doplnění sloupců DB", upgEx); }

            // WAL + busy_timeout: čtení faktur při otevřeném PDF neblokuje zápis (a naopak).
            using var walCmd = db.Database.GetDbConnection().CreateCommand();
            if (db.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                db.Database.OpenConnection();
            walCmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
            walCmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // Database init failure is reported but does not stop startup. The login window still
            // opens.
            MessageBox.Show($"Chyba při inicializaci databáze:\n{ex.Message}",
                "GalmeRel - Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Called after the service provider exists, so anything running from base startup can
        // already resolve services.
        base.OnStartup(e);

        // Load saved theme
        var themeService = Services.GetRequiredService<ThemeService>();
        themeService.LoadSavedTheme();

        // Show LoginView first
        ShowLogin();
    }

    private void OpenMainWindow()
    {
        var mainVm = Services.GetRequiredService<MainViewModel>();

        // Wire delegates
        mainVm.OpenLicenseFileAction = () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Licenční soubory (*.lic)|*.lic|Všechny soubory (*.*)|*.*",
                Title = "Vyberte licenční soubor"
            };
            // Returns null on cancel. Callers treat null as no selection.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        };
        mainVm.CopyToClipboardAction = text => Clipboard.SetText(text);
        mainVm.BrowseImageAction = () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Obrázky (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Všechny soubory (*.*)|*.*",
                Title = "Vyberte obrázek"
            };
            if (dlg.ShowDialog() != true) return null;
            // A read failure yields null, the same as a cancel.
            try { return System.IO.File.ReadAllBytes(dlg.FileName); } catch { return null; }
        };
        mainVm.BrowseCsvFileAction = () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "CSV soubory (*.csv)|*.csv|Textové soubory (*.txt)|*.txt|Všechny soubory (*.*)|*.*",
                Title = "Vyberte bankovní výpis"
            };
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        };
        mainVm.ChangeThemeAction = theme =>
        {
            var ts = Services.GetRequiredService<ThemeService>();
            ts.ApplyTheme(theme);
        };

        // Called before an update so that no connection in this process holds main.db or its
        // -wal/-shm files. Failures are swallowed because the pool clearing below must still run.
        mainVm.ReleaseDatabaseAction = () =>
        {
            try
            {
                using var scope = Services.CreateScope();
                var ctx = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                try
                {
                    using var cmd = ctx.Database.GetDbConnection().CreateCommand();
                    if (ctx.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                        ctx.Database.OpenConnection();
                    // Fold the WAL back into main.db so the updater gets one consolidated
                    // file. TRUNCATE marks the WAL header invalid -> SQLite treats any
                    // remaining -wal/-shm as an obsolete leftover and never replays it,
                    // which is what keeps the update idempotent.
                    cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    cmd.ExecuteNonQuery();
                }
                catch { }
                // Runs even when the checkpoint fails, so the scoped connection never stays open.
                ctx.Database.CloseConnection();
            }
            catch { }
            // Pooled connections can keep the database file open, which would stop the updater
            // from replacing it. Pools are cleared before and after a forced collection so that
            // handles released by finalizers are also dropped.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // Two collections with a finalizer wait in between, so objects freed by their
            // finalizers are reclaimed in the second pass.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        };

        mainVm.UpdateDialog.LaunchUpdaterAction = zipPath =>
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;

            // Updater se spouští z vlastní dočasné složky, nikdy z appDir — při nahrazování
            // složky aplikace by jinak běžící updater blokoval přesun. Proto ho zkopírujeme do tempu.
            var src = System.IO.Path.Combine(appDir, "tools", "updater", "GalmeRel.Updater.exe");
            // Without the updater the dialog is reset to not-downloading and the app keeps
            // running.
            if (!System.IO.File.Exists(src))
            {
                mainVm.UpdateDialog.StatusMessage =
                    $"Chyba: updater nenalezen ({src}). Instalace je neúplná — nainstalujte znovu z installer balíčku.";
                mainVm.UpdateDialog.IsDownloading = false;
                return;
            }

            var stageDir = System.IO.Path.GetDirectoryName(src)!;
            var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "Galrevel-Updater-" + Guid.NewGuid().ToString("N")[..8]);
            System.IO.Directory.CreateDirectory(tempDir);
            // Copies every file in the updater folder, not only the exe, so its dependencies
            // travel with it. The overwrite flag guards against name clashes.
            foreach (var file in System.IO.Directory.GetFiles(stageDir))
                System.IO.File.Copy(file, System.IO.Path.Combine(tempDir, System.IO.Path.GetFileName(file)), true);

            // Cesty a PID předáme souborem, ne argumenty — v cestě může být mezera
            // (C:\Users\<Jméno Příjmení>\...).
            var argsPath = System.IO.Path.Combine(tempDir, "update-args.txt");
            // One value per line, in this order: process id, zip path, application folder.
            System.IO.File.WriteAllText(argsPath,
                $"{Environment.ProcessId}\n{zipPath}\n{appDir}", System.Text.Encoding.UTF8);

            System.Diagnostics.Process.Start(System.IO.Path.Combine(tempDir, "GalmeRel.Updater.exe"),
                $"--argsfile \"{argsPath}\"");
            // Exits right after launching so this process releases its files. The PID is passed in
            // the args file so the updater can identify this process.
            Environment.Exit(0);
        };

        // Reportovací dialog (tlačítko "Řešení problémů")
        mainVm.ShowReportIssueDialogAction = () =>
        {
            var vm = Services.GetRequiredService<ReportIssueDialogViewModel>();
            var dialog = new ReportIssueDialog
            {
                DataContext = vm,
                Owner = Current.MainWindow
            };
            dialog.ShowDialog();
        };

        var mainWindow = new MainWindow { DataContext = mainVm };
        Current.MainWindow = mainWindow; // owner of the report dialog; the login window closes

        // Navigate to dashboard
        var navService = Services.GetRequiredService<INavigationService>();
        navService.NavigateTo<DashboardViewModel>();

        // Auto-záloha na pozadí (1x/den)
        _ = Task.Run(async () =>
        {
            try
            {
                var backup = Services.GetRequiredService<IBackupService>();
                await backup.EnsureAutoBackupAsync();
            }
            catch { /* záloha nesmí shodit start */ }
        });

        // EET fronty: worker se startuje vždy — po přepnutí režimu v nastavení
        // není třeba aplikaci restartovat.
        Services.GetRequiredService<EetFrontaWorker>().Start();

        // First run (bez firmy): průvodce místo prázdné aplikace
        try
        {
            var comp = Services.GetRequiredService<ICompanyService>();
            // Blocks the UI thread synchronously. Zero companies means first run, and an exception
            // skips the wizard instead of aborting startup.
            if (comp.GetAllAsync().GetAwaiter().GetResult().Count == 0)
            {
                var wizard = Services.GetRequiredService<WelcomeWizardViewModel>();
                wizard.BrowseLogoAction = () =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        Filter = "Obrázky (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                        Title = "Vyberte logo firmy"
                    };
                    if (dlg.ShowDialog() != true) return null;
                    try { return System.IO.File.ReadAllBytes(dlg.FileName); } catch { return null; }
                };
                // Modal, so the wizard finishes before the main window is shown.
                new WelcomeWizardView { DataContext = wizard }.ShowDialog();
            }
        }
        catch { /* průvodce je pouhá asistence, nesmí shodit start */ }

        mainWindow.Show();

        // Asynchronní inicializace VM (plán, plugins, ad banner atd.)
        mainVm.InitializeAsync();

        // Při startu ověří licenci na licenčním serveru — zakoupení Premium se projeví bez restartu.
        _ = RefreshLicenseAsync(mainVm);

        // Ad rotation timer (every 8 seconds)
        _adRotationTimer?.Stop();
        // A DispatcherTimer ticks on the UI thread, so RotateAd can touch bound properties
        // directly.
        _adRotationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _adRotationTimer.Tick += (_, _) => mainVm.RotateAd();
        _adRotationTimer.Start();
    }

    private DispatcherTimer? _adRotationTimer;

    private void ShowLogin()
    {
        var loginVm = Services.GetRequiredService<LoginViewModel>();
        loginVm.RestartAppAction = () =>
        {
            var dispatcher = Application.Current.Dispatcher;
            // The action may be raised off the UI thread, so the restart is marshalled to the
            // dispatcher. The process exits even when no executable path is known.
            dispatcher.Invoke(() =>
            {
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(exe))
                {
                    System.Diagnostics.Process.Start(exe);
                }
                Environment.Exit(0);
            });
        };
        loginVm.OpenUrlAction = url =>
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { /* prohlížeč se nepodařilo otevřít — ignorujeme */ }
        };
        loginVm.InitializeAsync();

        var loginWindow = new LoginView { DataContext = loginVm };

        // Listen for successful login to open main window
        loginVm.PropertyChanged += (s, e) =>
        {
            // The main window opens before the login window closes. Under WPF's default shutdown
            // mode, closing the only open window would end the application.
            if (e.PropertyName == nameof(LoginViewModel.LoggedInUser))
            {
                // A null assignment, such as on logout or reset, is ignored.
                if (loginVm.LoggedInUser != null)
                {
                    CurrentUser = loginVm.LoggedInUser;
                    OpenMainWindow();
                    loginWindow.Close();
                }
            }
        };

        loginWindow.Show();
    }

    // ===== Error handling =====

    private DateTime _lastErrorShown = DateTime.MinValue;

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogError("UI chyba", e.Exception);

        // Avoid spamming dialogs (max once per 10 seconds)
        if ((DateTime.Now - _lastErrorShown).TotalSeconds > 10)
        {
            _lastErrorShown = DateTime.Now;
            MessageBox.Show(
                $"Došlo k neočekávané chybě:\n\n{e.Exception.Message}\n\nAplikace bude pokračovat.",
                "GalmeRel - Chyba", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Marks the exception handled so the application keeps running after a UI error.
        e.Handled = true;
    }

    /// <summary>
    /// The runtime may still terminate the process after this handler. It only logs and informs.
    /// </summary>
    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        var ex = e.ExceptionObject as Exception;
        if (ex != null) LogError("Kritická chyba", ex);

        if (ex != null)
        {
            MessageBox.Show(
                $"Kritická chyba:\n\n{ex.Message}",
                "GalmeRel - Kritická chyba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        LogError("Async chyba", e.Exception);
        // Marking the exception observed keeps an unobserved task fault from escalating.
        e.SetObserved(); // Prevent app crash
    }

    // ===== Lazy premium: catch up gating loss/gain without restart =====

    /// <summary>Ověří licenci na licenčním serveru a poté překreslí gating VM
    ///     (MainViewModel.RefreshPremiumAsync). Vše best-effort.</summary>
    private async Task RefreshLicenseAsync(MainViewModel mainVm)
    {
        try
        {
            // The licence is refreshed first, so the premium gating is redrawn from the updated
            // licence.
            await Services.GetRequiredService<ILicenseRefreshService>().RefreshAsync();
            await mainVm.RefreshPremiumAsync();
        }
        catch (Exception ex)
        {
            // A failure here only logs. Gating stays as it was until the next check.
            LogError("Ověření licence", ex);
        }
    }

    /// <summary>Zapíše chybu do trvalého chybového logu.
    ///     Smí selhat a pokračovat (best-effort).</summary>
    internal static void LogError(string context, Exception ex)
    {
        // Best-effort. Callers do not expect an exception from logging.
        ChybovyLog.Zapsat(context, ex);
    }
}
