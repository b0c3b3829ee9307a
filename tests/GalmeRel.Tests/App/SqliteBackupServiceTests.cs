using GalmeRel.App.Services;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using GalmeRel.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GalmeRel.Tests.App;

/// <summary>The backup service works on the program's own database (UserDataPaths.MainDb).</summary>
public class SqliteBackupServiceTests
{
    private static AppDbContext MainDb() =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={UserDataPaths.MainDb}").Options);

    private static SqliteBackupService Service()
    {
        var services = new ServiceCollection();
        services.AddDbContext<AppDbContext>(o => o.UseSqlite($"Data Source={UserDataPaths.MainDb}"), ServiceLifetime.Scoped);
        return new SqliteBackupService(services.BuildServiceProvider());
    }

    private static void Reset()
    {
        SqliteConnection.ClearAllPools();
        foreach (var f in Directory.GetFiles(UserDataPaths.BackupsDir)) File.Delete(f);
        File.Delete(UserDataPaths.MainDb);
        using var db = MainDb();
        db.Database.EnsureCreated();
        SchemaUpgrader.Upgrade(db);
    }

    private static string[] Firmy()
    {
        using var db = MainDb();
        return db.FirmaInfo.Select(f => f.Nazev!).OrderBy(n => n).ToArray();
    }

    private static void PridejFirmu(string nazev)
    {
        using var db = MainDb();
        db.FirmaInfo.Add(new FirmaInfo { Nazev = nazev });
        db.SaveChanges();
    }

    [Fact]
    public async Task Backup_is_listed_and_restore_brings_back_its_data_after_a_safety_backup()
    {
        Reset();
        var service = Service();
        PridejFirmu("Alfa");

        var zaloha = await service.CreateBackupAsync("manual");
        PridejFirmu("Beta");
        Assert.Equal(new[] { "Alfa", "Beta" }, Firmy());

        var seznam = await service.ListBackupsAsync();
        var info = Assert.Single(seznam);
        Assert.Equal(zaloha, info.Path);
        Assert.Equal("manual", info.Reason);

        Assert.True(await service.RestoreAsync(zaloha));

        Assert.Equal(new[] { "Alfa" }, Firmy());
        Assert.Contains(await service.ListBackupsAsync(), b => b.Reason == "pre-restore");
    }

    [Fact]
    public async Task Restore_refuses_a_damaged_backup_and_leaves_the_database()
    {
        Reset();
        var service = Service();
        PridejFirmu("Alfa");
        var vadna = Path.Combine(UserDataPaths.BackupsDir, "zaucto-backup-2020-01-01-000000-manual.zip");
        using (var zip = System.IO.Compression.ZipFile.Open(vadna, System.IO.Compression.ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("GalmeRel.db").Open()))
            w.Write("toto není databáze");

        await Assert.ThrowsAsync<InvalidDataException>(() => service.RestoreAsync(vadna));

        Assert.Equal(new[] { "Alfa" }, Firmy());
        Assert.DoesNotContain(await service.ListBackupsAsync(), b => b.Reason == "pre-restore");
    }

    [Fact]
    public async Task New_backup_rotates_old_backups_of_the_program_only()
    {
        Reset();
        var dir = UserDataPaths.BackupsDir;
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

        var nova = await Service().CreateBackupAsync("auto");

        Assert.True(File.Exists(nova));
        Assert.True(File.Exists(novejsi));
        Assert.True(File.Exists(cizi));
        Assert.False(File.Exists(starsi));
        Assert.False(File.Exists(pred20dny));
        Assert.False(File.Exists(predRokem));
    }
}
