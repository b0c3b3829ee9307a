using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace GalmeRel.Data;

/// <summary>
/// Doplňuje do již vytvořené databáze (created přes EnsureCreated) nové tabulky a sloupce
/// z pozdějších verzí aplikace.
/// </summary>
public static class SchemaUpgrader
{
    // Sloupce doplňované do existujících tabulek. Chybějící tabulky se vytvoří z modelu.
    private static readonly (string Tabulka, string Sloupec, string Typ)[] Sloupce =
    {
        ("Nastaveni", "VychoziPocetZaznamu", "INTEGER NOT NULL DEFAULT 50"),
        ("FirmaInfo", "LogoData", "BLOB"),
        ("FirmaInfo", "PodpisData", "BLOB"),
        ("FirmaInfo", "RazitkoData", "BLOB"),
        ("FakturyVydane", "KodPredmetuPlneni", "TEXT NULL"),
        ("FakturyPrijate", "KodPredmetuPlneni", "TEXT NULL"),
        ("FirmaInfo", "KodFinancnihoUradu", "INTEGER NULL"),
        ("FakturyVydane", "Kurz", "TEXT NULL"),
        ("FakturyPrijate", "Kurz", "TEXT NULL"),
        ("FakturyVydane", "DuvodOpravy", "TEXT NULL"),
    };

    public static void Upgrade(AppDbContext db)
    {
        var conn = db.Database.GetDbConnection();
        var bylOtevreno = conn.State == ConnectionState.Open;
        if (!bylOtevreno)
            conn.Open();
        try
        {
            // Tables are created before the column pass, so a table created here already has all
            // model columns and the pass adds nothing to it.
            DoplnitTabulky(db, conn);

            var nacteneTabulky = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (tabulka, sloupec, typ) in Sloupce)
            {
                if (!nacteneTabulky.TryGetValue(tabulka, out var existujici))
                    nacteneTabulky[tabulka] = existujici = NactiSloupce(conn, tabulka);
                if (existujici.Count == 0) continue;   // tabulka neexistuje
                if (existujici.Contains(sloupec)) continue;

                using var cmd = conn.CreateCommand();
                // The type text carries the constraints, and SQLite rejects a NOT NULL column
                // added without a non-null default, which is why VychoziPocetZaznamu has DEFAULT
                // 50.
                cmd.CommandText = $"ALTER TABLE \"{tabulka}\" ADD COLUMN \"{sloupec}\" {typ}";
                cmd.ExecuteNonQuery();
                existujici.Add(sloupec);
            }
        }
        finally
        {
            if (!bylOtevreno)
                conn.Close();
        }
    }

    /// <summary>
    /// Vytvoří tabulky (a jejich indexy), které jsou v modelu, ale v databázi chybí.
    /// </summary>
    private static void DoplnitTabulky(AppDbContext db, DbConnection conn)
    {
        var existujici = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                existujici.Add(reader.GetString(0));
        }

        // Diffing from a null source against the full relational model yields a create operation
        // for every table and index, and names already in the database are filtered out next.
        var model = db.GetService<IDesignTimeModel>().Model;
        var rozdily = db.GetService<IMigrationsModelDiffer>()
            .GetDifferences(null, model.GetRelationalModel());

        var chybejiciTabulky = rozdily.OfType<CreateTableOperation>()
            .Where(t => !existujici.Contains(t.Name))
            .ToList();
        if (chybejiciTabulky.Count == 0) return;

        var jmenaChybejicich = chybejiciTabulky.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pridat = new List<MigrationOperation>(chybejiciTabulky);
        // Only indexes belonging to newly created tables are added, and indexes on existing tables
        // are not touched.
        pridat.AddRange(rozdily.OfType<CreateIndexOperation>()
            .Where(i => jmenaChybejicich.Contains(i.Table)));

        var generator = db.GetService<IMigrationsSqlGenerator>();
        foreach (var prikaz in generator.Generate(pridat, model))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = prikaz.CommandText;
            cmd.ExecuteNonQuery();
        }
    }

    private static HashSet<string> NactiSloupce(DbConnection conn, string tabulka)
    {
        var sloupce = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"PRAGMA table_info(\"{tabulka}\")";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                sloupce.Add(reader.GetString(1));
        }
        return sloupce;
    }
}
