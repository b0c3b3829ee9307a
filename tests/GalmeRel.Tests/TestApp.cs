/*
 * Builds the application's dependency-injection container for one test and prepares its SQLite
 * file. TestData points the program's data folder at a per-run temporary directory before any test
 * code runs. Get resolves from the shared provider, while NewDb opens separate contexts on the
 * same file for seeding and checking. Dispose tears down the provider, releases pooled connections
 * and removes the file.
 */
using System.Runtime.CompilerServices;
using GalmeRel.App.Services;
using GalmeRel.Core.Services;
using GalmeRel.Data;
using GalmeRel.Data.Services;
using GalmeRel.ViewModels;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GalmeRel.Tests;

/// <summary>
/// The program's services composed as App.xaml.cs composes them, the App's own included, on a
/// fresh SQLite file created as the program creates it (EnsureCreated, then SchemaUpgrader).
/// The stubs' plain secret protector stands for DPAPI; outside calls go to the stand-in server
/// (Servers/StandIn.cs) where a test starts it; <c>configure</c> may replace a service.
/// </summary>
public sealed class TestApp : IDisposable
{
    public string DbPath { get; }
    public ServiceProvider Services { get; }

    public TestApp(Action<IServiceCollection>? configure = null, string? dbPath = null)
    {
        DbPath = dbPath ?? Path.Combine(TestData.Dir, $"galmerel-{Guid.NewGuid():N}.db");
        var services = new ServiceCollection();
        // Scoped, so code resolving from a scope gets its own context, and every context opens the
        // same DbPath.
        services.AddDbContext<AppDbContext>(o => o.UseSqlite($"Data Source={DbPath}"), ServiceLifetime.Scoped);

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
        services.AddSingleton<IBackupService, SqliteBackupService>();
        services.AddTransient<IOnlineLicenseService, OnlineLicenseService>();
        services.AddTransient<ILicenseRefreshService, OnlineLicenseService>();
        services.AddTransient<IAuthService, EfAuthService>();
        services.AddTransient<ILicenseService, EfLicenseService>();
        services.AddSingleton<IMigrationService, DesktopMigrationService>();
        services.AddSingleton<IUpdateService, HttpUpdateService>();
        services.AddSingleton<IAdsService, HttpAdsService>();
        services.AddSingleton<IAresLookupService, HttpAresLookupService>();
        services.AddSingleton<ICnbRateService, CnbRateService>();
        services.AddSingleton<Core.Eet.IEetTransport, Core.Eet.HttpEetTransport>();
        services.AddSingleton<Core.Eet.IEetKlient, Core.Eet.EetKlient>();
        services.AddSingleton<ISecretProtector, GalmeRel.Stubs.PlainSecretProtector>();
        services.AddSingleton<EetFrontaWorker>();
        // The factory returns the registered worker itself. A plain type mapping would build a
        // second EetFrontaWorker, whose signals would never reach the instance a test starts.
        services.AddSingleton<IEetFrontaSignal>(sp => sp.GetRequiredService<EetFrontaWorker>());
        services.AddTransient<IEetService, EfEetService>();
        services.AddSingleton<INavigationService, NavigationService>();

        // Every concrete class in GalmeRel.ViewModels whose name ends in ViewModel is registered
        // as transient, so each Get returns a new view model.
        foreach (var vm in typeof(MainViewModel).Assembly.GetTypes()
                     .Where(t => t.IsClass && !t.IsAbstract && t.Name.EndsWith("ViewModel") && t.Namespace == "GalmeRel.ViewModels"))
            services.AddTransient(vm);
        // Registered after the scan, so this singleton registration wins when
        // UpdateDialogViewModel is resolved, and every consumer shares one dialog.
        services.AddSingleton<UpdateDialogViewModel>();
        // These factories let a view model create a fresh dialog on each call, instead of holding
        // one injected instance.
        services.AddSingleton<Func<CustomerEditDialogViewModel>>(sp => () => sp.GetRequiredService<CustomerEditDialogViewModel>());
        services.AddSingleton<Func<PaymentDialogViewModel>>(sp => () => sp.GetRequiredService<PaymentDialogViewModel>());

        // Runs after the defaults, so a registration added here replaces the default one when a
        // single service is resolved.
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();

        // The scope and its context end with the constructor, so no setup context stays open on
        // the file.
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        db.Database.EnsureCreated();
        SchemaUpgrader.Upgrade(db);
    }

    /// <summary>On the program's own database (UserDataPaths.MainDb), which backups, restore and import work on; no backups of other tests.</summary>
    public static TestApp OnMainDb()
    {
        // Backups and the database left on the main path by an earlier test are removed. Several
        // tests share these UserDataPaths and would otherwise see each other's files.
        foreach (var f in Directory.GetFiles(UserDataPaths.BackupsDir)) File.Delete(f);
        File.Delete(UserDataPaths.MainDb);
        return new(dbPath: UserDataPaths.MainDb);
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A context of its own, e.g. to seed or check rows apart from the services.</summary>
    public AppDbContext NewDb() =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={DbPath}").Options);

    public void Dispose()
    {
        // Disposing the provider disposes the disposable services it created. The pools are then
        // cleared so the file can be deleted, and an IOException from a file still in use is
        // ignored.
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        try { File.Delete(DbPath); } catch (IOException) { }
    }
}

/// <summary>Keeps the program's data folder (ZAUCTO_DATA_DIR) out of the user's profile.</summary>
public static class TestData
{
    /// <summary>
    /// A new GUID per test run keeps separate runs from sharing or deleting each other's data.
    /// </summary>
    public static string Dir { get; } = Path.Combine(Path.GetTempPath(), "galmerel-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A module initializer runs before other code in this test assembly, so the variable is set
    /// before any program code reads its data folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("ZAUCTO_DATA_DIR", Dir);
    }
}
