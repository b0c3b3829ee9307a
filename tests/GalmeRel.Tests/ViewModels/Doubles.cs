using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;
using GalmeRel.ViewModels.Base;
using Microsoft.Extensions.DependencyInjection;

namespace GalmeRel.Tests.ViewModels;

/// <summary>What the doubles and the App's delegates were asked to do, in order.</summary>
public sealed class Calls : List<string>;

/// <summary>TestApp with small doubles for the WPF App's services the view models take.</summary>
public static class Vm
{
    public static TestApp App() => new(s => s
        .AddSingleton<Calls>()
        .AddSingleton<FakeMigration>().AddSingleton<IMigrationService>(p => p.GetRequiredService<FakeMigration>())
        .AddSingleton<IBackupService, FakeBackup>()
        .AddSingleton<IOnlineLicenseService, RefusingOnlineLicense>()
        .AddSingleton<IAresLookupService, FakeAres>()
        .AddSingleton<INavigationService, FakeNavigation>());
}

public sealed class FakeMigration(Calls calls) : IMigrationService
{
    public int SeedResult { get; set; }
    public bool IsSupported => true;
    public Task<int> RunSdfImportAsync(string sdfPath, string dbPath, string? sdfPassword = null) => throw new NotSupportedException();

    public Task<DataKNahrazeni> SpocitejDataKNahrazeniAsync(string dbPath)
    {
        calls.Add("count");
        return Task.FromResult(new DataKNahrazeni(2, 1, 3));
    }

    public int RunDemoSeed(string dbPath)
    {
        calls.Add("seed " + dbPath);
        File.WriteAllText(dbPath, "");
        return SeedResult;
    }
}

public sealed class FakeBackup(Calls calls) : IBackupService
{
    public Task<string> CreateBackupAsync(string reason = "manual", CancellationToken ct = default) => throw new NotSupportedException();
    public Task<List<BackupInfo>> ListBackupsAsync() => Task.FromResult(new List<BackupInfo> { new() { Path = "b.zip", Reason = "auto" } });
    public Task<bool> RestoreAsync(string backupPath, CancellationToken ct = default) { calls.Add("restore " + backupPath); return Task.FromResult(true); }
    public Task DeleteAsync(string backupPath) => Task.CompletedTask;
    public Task EnsureAutoBackupAsync() => Task.CompletedTask;
    public Task ApplyRotationAsync(int keepCount = 10) => Task.CompletedTask;
}

/// <summary>The licence server as the stand-in answers: it refuses every activation.</summary>
public sealed class RefusingOnlineLicense : IOnlineLicenseService
{
    public Task<OnlineActivationResult> ActivateOnlineAsync(string email, string machineId) =>
        Task.FromResult(new OnlineActivationResult { Success = false, Error = "Licence nebyla nalezena." });
    public Task<int> GetIssuedInvoiceCountThisYearAsync() => Task.FromResult(0);
    public int FreeTierLimit => 25;
    public Task<bool> HasValidLicenseAsync() => Task.FromResult(false);
}

public sealed class FakeAres : IAresLookupService
{
    public Task<(AresCompanyInfo? Info, string? Error)> LookupAsync(string ico, CancellationToken ct = default) =>
        Task.FromResult<(AresCompanyInfo?, string?)>(ico == "25596641"
            ? (new AresCompanyInfo(ico, "Alfa s.r.o.", "CZ25596641", "Dlouhá 1", "Praha", "11000", "112", null, true, null, null, null), null)
            : (null, "IČO nenalezeno"));

    public bool IsValidIco(string ico) => ico.Length == 8 && ico.All(char.IsDigit);
}

public sealed class FakeNavigation : INavigationService
{
    public ViewModelBase? CurrentView => null;
    public bool CanGoBack => false;
    public void NavigateTo<T>() where T : ViewModelBase { }
    public void NavigateTo<T>(Action<T> configure) where T : ViewModelBase { }
    public void GoBack() { }
    public event Action? CurrentViewChanged { add { } remove { } }
}
