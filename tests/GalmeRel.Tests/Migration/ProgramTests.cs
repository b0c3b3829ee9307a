/*
 * Calls the migration program's entry points directly against throwaway files under TestData.Dir,
 * with one fresh target path per test. SKonzoli swaps the process-wide console writers for a
 * single buffer while an entry point runs, then restores them. StaraDatabaze writes a small source
 * database in the old table layout for import tests.
 */
using Microsoft.Data.Sqlite;
using MigrationProgram = GalmeRel.Migration.Program;

namespace GalmeRel.Tests.Migration;

/// <summary>
/// Console redirection affects the whole process, so this collection runs apart from all others.
/// Otherwise a parallel test could write into the captured buffer, or lose its own output to it.
/// </summary>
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
        // Pooling=False closes the file when the connection is disposed, so callers can use or
        // delete it as soon as this method returns.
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
            CREATE TABLE FirmaInfo ("ID-FirmaInfo" INTEGER PRIMARY KEY, Nazev TEXT, SubjektTyp INTEGER, DphStatus INTEGER,
                ObratProDph NUMERIC, ZpusobUcetnictvi INTEGER, LogoData BLOB);
            INSERT INTO FirmaInfo VALUES (1, 'Pekárna Novák', 0, 0, 0, 0, X'89504E470D0A1A0A');
            CREATE TABLE Tisky (Id INTEGER);
            """;
        cmd.ExecuteNonQuery();
        return sdf;
    }

    private static (int Kod, string Vystup) SKonzoli(Func<int> akce)
    {
        var (puvodni, puvodniChyby) = (Console.Out, Console.Error);
        var sw = new StringWriter();
        Console.SetOut(sw);
        Console.SetError(sw);
        // The finally restores both writers even if the action throws, so no later test is left
        // writing into this buffer.
        try { return (akce(), sw.ToString()); }
        finally { Console.SetOut(puvodni); Console.SetError(puvodniChyby); }
    }

    [Fact]
    public void Import_chybejiciho_souboru_selze_a_databazi_nezalozi()
    {
        var (kod, _) = SKonzoli(() => MigrationProgram.RunSdfImport(Cesta(".sdf"), _db, null));

        Assert.NotEqual(0, kod);
        Assert.False(File.Exists(_db));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Pocet_chybejici_databaze_ci_tabulek_je_nula(bool prazdnySoubor)
    {
        // With true an empty file exists at the target; with false none does. In the false case,
        // the final File.Exists check shows that counting created no file.
        if (prazdnySoubor)
            File.WriteAllBytes(_db, []);

        var data = MigrationProgram.SpocitejDataKNahrazeni(_db);

        Assert.True(data.JePrazdna);
        Assert.Equal(prazdnySoubor, File.Exists(_db));
    }

    public void Dispose()
    {
        // Pooled connections could hold the file open and block deletion. File.Delete does nothing
        // when the file was never created.
        SqliteConnection.ClearAllPools();
        File.Delete(_db);
    }
}
