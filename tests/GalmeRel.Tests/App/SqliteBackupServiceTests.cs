/*
 * Exercises the backup service and the settings screen on the main database. A damaged backup is
 * refused without touching the data. The daily auto backup runs once and prunes only the program's
 * own auto backups. A manual backup can be restored after a question that shows the current
 * counts. Helpers read and add FirmaInfo rows through fresh contexts, and the app is disposed
 * after each test.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using GalmeRel.Tests.Migration;
using GalmeRel.ViewModels;

namespace GalmeRel.Tests.App;

/// <summary>The backup service works on the program's own database (UserDataPaths.MainDb).</summary>
[Collection(nameof(KonzoleKolekce))]
public sealed class SqliteBackupServiceTests : IDisposable
{
    private readonly TestApp _app = TestApp.OnMainDb();

    private IBackupService Service() => _app.Get<IBackupService>();

    /// <summary>
    /// Sorting the names gives a stable array to compare.
    /// </summary>
    private string[] Firmy()
    {
        using var db = _app.NewDb();
        return db.FirmaInfo.Select(f => f.Nazev!).OrderBy(n => n).ToArray();
    }

    private void PridejFirmu(string nazev)
    {
        using var db = _app.NewDb();
        db.FirmaInfo.Add(new FirmaInfo { Nazev = nazev });
        db.SaveChanges();
    }

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task Restore_refuses_a_damaged_backup_and_leaves_the_database()
    {
        var service = Service();
        PridejFirmu("Alfa");
        // Named like the service's backups, but the zipped GalmeRel.db holds plain text instead of
        // a database.
        var vadna = Path.Combine(UserDataPaths.BackupsDir, "zaucto-backup-2020-01-01-000000-manual.zip");
        using (var zip = System.IO.Compression.ZipFile.Open(vadna, System.IO.Compression.ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("GalmeRel.db").Open()))
            w.Write("toto není databáze");

        await Assert.ThrowsAsync<InvalidDataException>(() => service.RestoreAsync(vadna));

        // The refusal happens before any safety copy: the company row is still there and no
        // pre-restore backup exists.
        Assert.Equal(new[] { "Alfa" }, Firmy());
        Assert.DoesNotContain(await service.ListBackupsAsync(), b => b.Reason == "pre-restore");
    }

    [Fact]
    public async Task Daily_auto_backup_is_made_once_a_day_and_rotates_old_backups_of_the_program_only()
    {
        var dir = UserDataPaths.BackupsDir;
        // Writes a dummy file and backdates its last write time, giving each file a known age.
        string Stara(string jmeno, DateTime cas)
        {
            var p = Path.Combine(dir, jmeno);
            File.WriteAllText(p, "x");
            File.SetLastWriteTime(p, cas);
            return p;
        }
        var pred5dny = DateTime.Today.AddDays(-5);
        var starsi = Stara("zaucto-backup-a-auto.zip", pred5dny.AddHours(10));
        var novejsi = Stara("zaucto-backup-b-auto.zip", pred5dny.AddHours(11));
        var pred20dny = Stara("zaucto-backup-c-auto.zip", DateTime.Today.AddDays(-20));
        var predRokem = Stara("zaucto-backup-d-auto.zip", DateTime.Today.AddDays(-400));
        var cizi = Stara("jiny-soubor.zip", DateTime.Today.AddDays(-400));

        // The second call makes nothing new, since exactly one backup dated today is expected. Of
        // the two auto backups from five days ago, only the later one survives. Those 20 and 400
        // days old are removed, and a file not named as a backup is kept despite its age.
        await Service().EnsureAutoBackupAsync();
        await Service().EnsureAutoBackupAsync();

        Assert.Single(await Service().ListBackupsAsync(), b => b.CreatedAt.Date == DateTime.Today);
        Assert.True(File.Exists(novejsi));
        Assert.True(File.Exists(cizi));
        Assert.False(File.Exists(starsi));
        Assert.False(File.Exists(pred20dny));
        Assert.False(File.Exists(predRokem));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Settings_create_and_list_a_backup_and_restore_it_after_the_question_with_the_counts(bool confirmed)
    {
        // The manual backup is taken before seeding, so restoring it brings back the empty state.
        await _app.Get<SettingsViewModel>().CreateBackupCommand.ExecuteAsync(null);
        var migrace = _app.Get<IMigrationService>();
        migrace.RunDemoSeed(UserDataPaths.MainDb);
        var calls = new List<string>();
        var vm = _app.Get<SettingsViewModel>();
        vm.ConfirmRestoreAction = msg =>
        {
            // The question must state the demo's counts: 9 issued invoices, 5 received invoices
            // and 10 addresses.
            calls.Add("confirm " + (msg.Contains("9 vydaných") && msg.Contains("5 přijatých") && msg.Contains("10 adres")));
            return confirmed;
        };
        vm.ReleaseDatabaseAction = () => calls.Add("release");
        vm.AfterRestoreRestartAction = () => calls.Add("restart");
        await vm.LoadBackupsCommand.ExecuteAsync(null);
        vm.SelectedBackup = Assert.Single(vm.Backups);
        Assert.Equal("manual", vm.SelectedBackup.Reason);

        await vm.RestoreBackupCommand.ExecuteAsync(null);

        // Declining stops after the question: there is no release, no restart and no pre-restore
        // backup, and the data stays. Confirming releases the database before the restart, and
        // afterwards it is empty.
        Assert.Equal(confirmed ? ["confirm True", "release", "restart"] : ["confirm True"], calls);
        Assert.Equal(confirmed, (await Service().ListBackupsAsync()).Any(b => b.Reason == "pre-restore"));
        Assert.Equal(confirmed, (await migrace.SpocitejDataKNahrazeniAsync(UserDataPaths.MainDb)).JePrazdna);
    }
}
