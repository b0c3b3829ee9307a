using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.Tests.Migration;
using GalmeRel.ViewModels;

namespace GalmeRel.Tests.App;

/// <summary>The import works on the program's own database and catches the console.</summary>
[Collection(nameof(KonzoleKolekce))]
public class DesktopMigrationServiceTests
{
    [Fact]
    public async Task Demo_seed_fills_a_database_the_dashboard_lists()
    {
        using var app = new TestApp();
        Assert.Equal(0, app.Get<IMigrationService>().RunDemoSeed(app.DbPath));

        var vm = app.Get<DashboardViewModel>();
        await vm.InitializeAsync();

        Assert.Equal((9, 5), (vm.IssuedPaging.TotalCount, vm.ReceivedPaging.TotalCount));
        Assert.NotEmpty(vm.Firmy);
    }

    [Fact]
    public async Task Import_of_an_old_database_replaces_the_data_after_the_question_and_a_backup_and_shows_the_summary()
    {
        using var app = TestApp.OnMainDb();
        var migrace = app.Get<IMigrationService>();
        migrace.RunDemoSeed(UserDataPaths.MainDb);
        var calls = new List<string>();
        var vm = app.Get<ImportViewModel>();
        vm.ConfirmImportAction = msg => { calls.Add("confirm " + msg.Contains("9 vydaných")); return true; };
        vm.RestartAppAction = () => calls.Add("restart");
        vm.SetSelectedFile(ProgramTests.StaraDatabaze());

        await vm.StartImportCommand.ExecuteAsync(null);

        Assert.True(vm.ImportCompleted, vm.ImportLog);
        Assert.Matches(@"FakturyVydane\s+1 records", vm.ImportLog);
        Assert.Contains("✓ Import dokončen úspěšně!", vm.ImportLog);
        Assert.Equal(["confirm True", "restart"], calls);
        Assert.Equal("pre-import", Assert.Single(await app.Get<IBackupService>().ListBackupsAsync()).Reason);
        Assert.Equal(new DataKNahrazeni(1, 5, 1), await migrace.SpocitejDataKNahrazeniAsync(UserDataPaths.MainDb));
    }
}
