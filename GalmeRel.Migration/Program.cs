using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using GalmeRel.Core.Models;
using GalmeRel.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace GalmeRel.Migration;

/// <summary>
/// Import ze staré aplikace (SQL Server Compact .sdf), počet dat, která import nahradí, a demo data.
/// Průběh a souhrn jdou na konzoli, kterou si ImportViewModel zachytí jako log.
/// </summary>
public static class Program
{
    /// <summary>
    /// Nahradí data v <paramref name="dbPath"/> tabulkami ze staré databáze. Staré tabulky a sloupce
    /// mají stejná jména, jaká mapují EF konfigurace; co v nové databázi obdobu nemá, se vynechá.
    /// Vrací 0 při úspěchu.
    /// </summary>
    public static int RunSdfImport(string sdfPath, string dbPath, string? sdfPassword)
    {
        if (!File.Exists(sdfPath))
        {
            Console.Error.WriteLine($"Soubor {sdfPath} neexistuje.");
            return 1;
        }

        var csvSlozka = Path.Combine(Path.GetTempPath(), $"galmerel-import-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(csvSlozka);
            Console.WriteLine($"Čtu starou databázi: {sdfPath}");
            var tabulky = ExportujSdf(sdfPath, sdfPassword, csvSlozka);

            Console.WriteLine("Připravuji cílovou databázi ...");
            var souhrn = Importuj(tabulky, PripravSchema(dbPath), dbPath);
            souhrn.Vypis(Console.Out);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Import selhal: {ex.Message}");
            return 2;
        }
        finally
        {
            try { Directory.Delete(csvSlozka, true); } catch (IOException) { }
        }
    }

    /// <summary>Vydané a přijaté faktury a adresy v databázi; chybějící databáze či tabulka = 0.</summary>
    public static DataKNahrazeni SpocitejDataKNahrazeni(string dbPath)
    {
        if (!File.Exists(dbPath))
            return new DataKNahrazeni(0, 0, 0);
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly,
        }.ToString());
        conn.Open();
        return new DataKNahrazeni(Pocet(conn, "FakturyVydane"), Pocet(conn, "FakturyPrijate"), Pocet(conn, "Adresar"));
    }

    public static int RunDemoSeed(string dbPath)
    {
        PripravSchema(dbPath);
        using var conn = Otevri(dbPath);
        DemoDataSeeder.SeedDemoData(conn);
        return 0;
    }

    /// <summary>Schéma jako při startu aplikace: EnsureCreated, pak SchemaUpgrader. Vrací EF model.</summary>
    private static IModel PripravSchema(string dbPath)
    {
        using var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={dbPath};Pooling=False").Options);
        db.Database.EnsureCreated();
        SchemaUpgrader.Upgrade(db);
        return db.Model;
    }

    /// <summary>Každou tabulku staré databáze zapíše do CSV ve <paramref name="slozka"/>.</summary>
    private static List<(string Tabulka, string Csv)> ExportujSdf(string sdfPath, string? heslo, string slozka)
    {
        var pripojeni = new DbConnectionStringBuilder { ["Data Source"] = sdfPath };
        if (!string.IsNullOrEmpty(heslo))
            pripojeni["Password"] = heslo;
        using var conn = new SqlCeConnection(pripojeni.ConnectionString);
        conn.Open();

        var vysledek = new List<(string, string)>();
        foreach (var tabulka in conn.GetSchema("Tables").Rows.Cast<DataRow>().Select(r => (string)r["TABLE_NAME"]))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM [{tabulka}]";
            using var reader = cmd.ExecuteReader();
            var csv = Path.Combine(slozka, tabulka + ".csv");
            Console.WriteLine($"  {tabulka}: {CsvSoubor.ZapisTabulku(reader, csv)} záznamů");
            vysledek.Add((tabulka, csv));
        }
        return vysledek;
    }

    private static ImportSouhrn Importuj(List<(string Tabulka, string Csv)> tabulky, IModel model, string dbPath)
    {
        var souhrn = new ImportSouhrn();
        var entity = model.GetEntityTypes().ToDictionary(e => e.GetTableName()!, StringComparer.OrdinalIgnoreCase);
        var data = new List<(IEntityType Entita, List<Dictionary<string, string>> Radky)>();
        foreach (var (tabulka, csv) in tabulky)
        {
            if (entity.TryGetValue(tabulka, out var entita))
                data.Add((entita, CsvSoubor.Nacti(csv)!));
            else
                souhrn.Upozorni($"Tabulka {tabulka} nemá v nové databázi obdobu, vynechána.");
        }

        using var conn = Otevri(dbPath);
        // Mazání při zapnutých cizích klíčích, aby proběhla kaskáda schématu (položky, platby…).
        using (var tx = conn.BeginTransaction())
        {
            foreach (var (entita, _) in data)
                Proved(conn, $"DELETE FROM \"{entita.GetTableName()}\"");
            tx.Commit();
        }

        // Stará databáze odkazy nehlídala: vkládá se bez kontroly cizích klíčů.
        Proved(conn, "PRAGMA foreign_keys = OFF");
        using (var tx = conn.BeginTransaction())
        {
            foreach (var (entita, radky) in data)
            {
                var tabulka = entita.GetTableName()!;
                Console.Write($"  Import {tabulka} ... ");
                souhrn[tabulka] = Vloz(conn, entita, radky, souhrn);
                Console.WriteLine(souhrn[tabulka]);
            }
            tx.Commit();
        }
        return souhrn;
    }

    private static int Vloz(SqliteConnection conn, IEntityType entita, List<Dictionary<string, string>> radky, ImportSouhrn souhrn)
    {
        if (radky.Count == 0)
            return 0;

        var tabulka = entita.GetTableName()!;
        var sloupce = entita.GetProperties().ToDictionary(p => p.GetColumnName(), StringComparer.OrdinalIgnoreCase);
        var stare = radky[0].Keys.ToList();
        var vynechane = stare.Where(s => !sloupce.ContainsKey(s)).ToList();
        if (vynechane.Count > 0)
            souhrn.Upozorni($"{tabulka}: sloupce bez obdoby v nové databázi vynechány: {string.Join(", ", vynechane)}");
        var spolecne = stare.Where(sloupce.ContainsKey).Select(s => sloupce[s]).ToList();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"INSERT INTO \"{tabulka}\" ({string.Join(", ", spolecne.Select(p => $"\"{p.GetColumnName()}\""))}) " +
                          $"VALUES ({string.Join(", ", spolecne.Select((_, i) => $"$p{i}"))})";
        for (int i = 0; i < spolecne.Count; i++)
            cmd.Parameters.Add(new SqliteParameter($"$p{i}", null));

        foreach (var radek in radky)
        {
            for (int i = 0; i < spolecne.Count; i++)
                cmd.Parameters[i].Value = Hodnota(radek.GetValueOrDefault(spolecne[i].GetColumnName(), ""), spolecne[i]);
            cmd.ExecuteNonQuery();
        }
        return radky.Count;
    }

    /// <summary>
    /// CSV hodnota pro sloupec vlastnosti: prázdná je NULL (u povinné vlastnosti prázdný text či 0),
    /// True/False u bool 1/0, Base64 u binární vlastnosti bajty; ostatní text převede afinita sloupce.
    /// </summary>
    private static object Hodnota(string text, IProperty vlastnost)
    {
        if (text.Length == 0)
            return vlastnost.IsNullable ? DBNull.Value : vlastnost.ClrType == typeof(string) ? "" : 0;
        if (vlastnost.ClrType == typeof(bool) && bool.TryParse(text, out var b))
            return b ? 1 : 0;
        if (vlastnost.ClrType == typeof(byte[]))
            return Convert.FromBase64String(text);
        return text;
    }

    private static int Pocet(SqliteConnection conn, string tabulka)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $tabulka";
        cmd.Parameters.AddWithValue("$tabulka", tabulka);
        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
            return 0;
        cmd.CommandText = $"SELECT COUNT(*) FROM \"{tabulka}\"";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Spojení mimo pool: po zavření nedrží soubor otevřený a vypnuté cizí klíče importu se nevrátí
    /// do poolu, ze kterého čte aplikace.
    /// </summary>
    private static SqliteConnection Otevri(string dbPath)
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
        conn.Open();
        return conn;
    }

    private static void Proved(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
