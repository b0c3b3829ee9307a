using GalmeRel.Core.Models;
using GalmeRel.Data;
using GalmeRel.Data.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using MigrationProgram = GalmeRel.Migration.Program;

namespace GalmeRel.Tests.Migration;

[CollectionDefinition(nameof(KonzoleKolekce), DisableParallelization = true)]
public sealed class KonzoleKolekce;

/// <summary>GalmeRel.Migration.Program, as DesktopMigrationService calls it.</summary>
[Collection(nameof(KonzoleKolekce))]
public sealed class ProgramTests : IDisposable
{
    private readonly string _db = Cesta(".db");

    private static string Cesta(string pripona) => Path.Combine(TestData.Dir, $"mig-{Guid.NewGuid():N}{pripona}");

    /// <summary>The old program's database as the stand-in provider reads it: a SQLite file named .sdf.</summary>
    internal static string StaraDatabaze()
    {
        var sdf = Cesta(".sdf");
        using var conn = new SqliteConnection($"Data Source={sdf};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE Adresar ("ID-Adresare" INTEGER PRIMARY KEY, Nazev TEXT, Mesto TEXT, Ico TEXT);
            INSERT INTO Adresar VALUES (7, 'Pekárna Novák; Brno', 'Brno', '12345678');
            CREATE TABLE FakturyVydane ("ID-FV" INTEGER PRIMARY KEY, CisloFaktury TEXT, DatumVydani TEXT, KodAdresare INTEGER,
                CenaCelBezDph NUMERIC, CenaCelDph NUMERIC, CenaCelSDph NUMERIC, PrenesenaDanPovinnost TEXT, Stav TEXT);
            INSERT INTO FakturyVydane VALUES (3, '2015001', '2015-03-02 00:00:00', 7, 1000.41, NULL, 1210.5, 'True', NULL);
            CREATE TABLE SkladZbozi ("ID-Sklad" INTEGER PRIMARY KEY, "ID-Sklad1" INTEGER, NazevZbozi TEXT, MJtyp TEXT,
                MJmnozstvi, MJcenaBez, DPHpr, MJcenaDPH, MJcenaS, CelkemBez, CelkemDPH, CelkemS, Poradi INTEGER);
            INSERT INTO SkladZbozi VALUES (11, 3, 'Chléb', 'ks', 2, 500.2, 21, 105.04, 605.25, 1000.41, 210.09, 1210.5, 1);
            CREATE TABLE Tisky (Id INTEGER);
            """;
        cmd.ExecuteNonQuery();
        return sdf;
    }

    private AppDbContext Db() => new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={_db}").Options);

    private static (int Kod, string Vystup) SKonzoli(Func<int> akce)
    {
        var (puvodni, puvodniChyby) = (Console.Out, Console.Error);
        var sw = new StringWriter();
        Console.SetOut(sw);
        Console.SetError(sw);
        try { return (akce(), sw.ToString()); }
        finally { Console.SetOut(puvodni); Console.SetError(puvodniChyby); }
    }

    [Fact]
    public async Task Import_prenese_stara_data_a_secte_je_v_souhrnu()
    {
        var sdf = StaraDatabaze();
        MigrationProgram.RunDemoSeed(_db);

        var (kod, vystup) = SKonzoli(() => MigrationProgram.RunSdfImport(sdf, _db, "heslo"));

        Assert.True(kod == 0, vystup);
        Assert.Matches(@"FakturyVydane\s+1 records", vystup);
        Assert.Matches(@"SkladZbozi\s+1 records", vystup);
        Assert.Contains("Upozornění (2)", vystup);   // table Tisky, column Poradi
        await using var db = Db();
        var faktura = Assert.Single(await db.FakturyVydane.Include(f => f.Adresar).Include(f => f.Polozky).ToListAsync());
        Assert.Equal(("2015001", 0m, 1210.5m, true, new DateTime(2015, 3, 2)),
            (faktura.CisloFaktury, faktura.CenaCelDph, faktura.CenaCelSDph, faktura.PrenesenaDanPovinnost, faktura.DatumVydani!.Value));
        Assert.Equal("Pekárna Novák; Brno", faktura.Adresar!.Nazev);
        var polozka = Assert.Single(faktura.Polozky);
        Assert.Equal(("Chléb", "ks", 2m), (polozka.NazevZbozi, polozka.MjTyp, polozka.MjMnozstvi));
        // Tables the old database lacks keep their rows; the demo's payments went with its invoices.
        Assert.Equal(5, await db.FakturyPrijate.CountAsync());
        Assert.Empty(await db.FakturyVydanePlatby.ToListAsync());
        Assert.Equal(new DataKNahrazeni(1, 5, 1), MigrationProgram.SpocitejDataKNahrazeni(_db));
    }

    [Fact]
    public void Import_chybejiciho_souboru_selze_a_databazi_nezalozi()
    {
        var (kod, _) = SKonzoli(() => MigrationProgram.RunSdfImport(Cesta(".sdf"), _db, null));

        Assert.NotEqual(0, kod);
        Assert.False(File.Exists(_db));
    }

    [Fact]
    public async Task Demo_data_se_spocitaji_a_demo_uzivatel_se_prihlasi()
    {
        var (kod, _) = SKonzoli(() => MigrationProgram.RunDemoSeed(_db));

        Assert.Equal(0, kod);
        Assert.Equal(new DataKNahrazeni(9, 5, 10), MigrationProgram.SpocitejDataKNahrazeni(_db));
        await using var db = Db();
        var (uzivatel, chyba) = await new EfAuthService(db).LoginAsync("demo", "demo1234");
        Assert.Null(chyba);
        Assert.Equal("demo", uzivatel!.Login);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Pocet_chybejici_databaze_ci_tabulek_je_nula(bool prazdnySoubor)
    {
        if (prazdnySoubor)
            File.WriteAllBytes(_db, []);

        var data = MigrationProgram.SpocitejDataKNahrazeni(_db);

        Assert.True(data.JePrazdna);
        Assert.Equal(prazdnySoubor, File.Exists(_db));
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_db);
    }
}
