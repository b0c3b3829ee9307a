/*
 * Runs the import screen end to end on the main database. It seeds demo data, points
 * ImportViewModel at an old database file and records the confirmation and restart callbacks in
 * order. It then checks the import log, the single pre-import backup, the replaced record counts,
 * the imported invoice with its address and item, the company logo and the payments.
 */
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.Tests.Migration;
using GalmeRel.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Tests.App;

/// <summary>The import works on the program's own database and catches the console.</summary>
[Collection(nameof(KonzoleKolekce))]
public class DesktopMigrationServiceTests
{
    [Fact]
    public async Task Import_of_an_old_database_replaces_the_data_after_the_question_and_a_backup_and_shows_the_summary()
    {
        using var app = TestApp.OnMainDb();
        var migrace = app.Get<IMigrationService>();
        migrace.RunDemoSeed(UserDataPaths.MainDb);
        var calls = new List<string>();
        var vm = app.Get<ImportViewModel>();
        // The question must mention the demo's 9 issued invoices about to be replaced. Returning
        // true lets the import proceed.
        vm.ConfirmImportAction = msg => { calls.Add("confirm " + msg.Contains("9 vydaných")); return true; };
        vm.RestartAppAction = () => calls.Add("restart");
        vm.SetSelectedFile(ProgramTests.StaraDatabaze());

        await vm.StartImportCommand.ExecuteAsync(null);

        Assert.True(vm.ImportCompleted, vm.ImportLog);
        Assert.Matches(@"FakturyVydane\s+1 records", vm.ImportLog);
        Assert.Contains("Upozornění (2)", vm.ImportLog);   // table Tisky, column Poradi
        Assert.Contains("✓ Import dokončen úspěšně!", vm.ImportLog);
        // The confirmation comes before the restart, and each happens exactly once.
        Assert.Equal(["confirm True", "restart"], calls);
        Assert.Equal("pre-import", Assert.Single(await app.Get<IBackupService>().ListBackupsAsync()).Reason);
        // Only the old database's data remains, so the counts are those of the imported file
        // rather than the demo.
        Assert.Equal(new DataKNahrazeni(1, 5, 1), await migrace.SpocitejDataKNahrazeniAsync(UserDataPaths.MainDb));
        using var db = app.NewDb();
        var faktura = Assert.Single(db.FakturyVydane.Include(f => f.Adresar).Include(f => f.Polozky));
        Assert.Equal(("2015001", 0m, 1210.5m, true, new DateTime(2015, 3, 2)),
            (faktura.CisloFaktury, faktura.CenaCelDph, faktura.CenaCelSDph, faktura.PrenesenaDanPovinnost, faktura.DatumVydani!.Value));
        Assert.Equal("Pekárna Novák; Brno", faktura.Adresar!.Nazev);
        var polozka = Assert.Single(faktura.Polozky);
        Assert.Equal(("Chléb", "ks", 2m), (polozka.NazevZbozi, polozka.MjTyp, polozka.MjMnozstvi));
        // The logo bytes start with the PNG signature, showing the image data came across intact.
        Assert.Equal([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A], db.FirmaInfo.Single().LogoData);
        // The demo's payments went with its invoices.
        Assert.Empty(db.FakturyVydanePlatby);
    }
}
