/*
 * Integration tests for the address book, audit log, VAT-rate settings and warehouse services,
 * each running against a fresh TestApp. Records are created through the services or seeded
 * directly through a new context. Results are read back through another context. The tests pin
 * down diacritic-free search, how updates overwrite fields, how deletes detach dependent rows,
 * date-range filtering, cleanup by age and paging order.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;

namespace GalmeRel.Tests.Data;

/// <summary>Address book, audit log, VAT rates and warehouse: the rules their screens' tests do not reach.</summary>
public class RecordsTests
{
    [Fact]
    public async Task Adresar_hledani_bez_diakritiky_uprava_a_smazani()
    {
        using var app = new TestApp();
        var svc = app.Get<IAddressBookService>();
        var a = await svc.CreateAsync(new Adresar { Nazev = "Čížek a syn", Mesto = "Plzeň", Ico = "11111111" });
        await svc.CreateAsync(new Adresar { Nazev = "Beneš", Mesto = "Brno" });
        await svc.CreateAsync(new Adresar { Nazev = "Adam", Mesto = "Plzeň" });

        // "plzen" matches the town Plzeň without case or diacritics; the two matches come back
        // ordered by name.
        Assert.Equal(new[] { "Adam", "Čížek a syn" }, (await svc.SearchAsync("plzen")).Select(x => x.Nazev));

        // The update carries no town, and the stored town becomes null: an update writes every
        // field as given instead of merging.
        await svc.UpdateAsync(new Adresar { Id = a.Id, Nazev = "Čížek s.r.o.", Dic = "CZ11111111" });
        using (var db = app.NewDb())
        {
            var upravena = db.Adresar.Find(a.Id)!;
            Assert.Equal(("Čížek s.r.o.", "CZ11111111", null), (upravena.Nazev, upravena.Dic, upravena.Mesto));
        }

        // Faktura smazaného odběratele zůstane, jen bez odkazu.
        var f = Sestava.Vydana(app, Sestava.Firma(app), "FV1", 100m, adresar: a.Id);
        // Deleting an address keeps the invoice that refers to it and clears the reference.
        await svc.DeleteAsync(a.Id);
        Assert.Null(await svc.GetByIdAsync(a.Id));
        using var check = app.NewDb();
        Assert.Null(check.FakturyVydane.Find(f.Id)!.KodAdresare);
    }

    [Fact]
    public async Task Auditni_log_obdobi_a_uklid()
    {
        using var app = new TestApp();
        var svc = app.Get<IAuditService>();
        // The last argument is the related record id, which is checked after cleanup.
        await svc.LogAsync("Vytvoření", "Faktura", "Faktura FV1 vystavena", "Firma A", 7);
        using (var db = app.NewDb())
        {
            // An entry 400 days old, added directly, so the period filter and cleanup have
            // something older to act on.
            db.AuditLog.Add(new AuditLog { Datum = DateTime.Now.AddDays(-400), Akce = "Starý", Oblast = "Faktura", Popis = "dávno" });
            db.SaveChanges();
        }

        // An upper bound 300 days back catches only the old entry.
        Assert.Equal("Starý", (await svc.GetLogsAsync(datumDo: DateTime.Today.AddDays(-300))).Single().Akce);
        // Today as both bounds finds an entry logged at any time today, so the upper date covers
        // the whole day.
        Assert.Equal("Vytvoření", (await svc.GetLogsAsync(datumOd: DateTime.Today, datumDo: DateTime.Today)).Single().Akce);

        // Cleanup with a limit of 365 days removes the 400-day-old entry and keeps today's.
        await svc.CleanupAsync(365);
        Assert.Equal(7, (await svc.GetLogsAsync()).Single().RelatedId);
    }

    [Fact]
    public async Task Nezdareny_zapis_auditu_nebrani_dalsimu_ukladani_sdileneho_kontextu()
    {
        using var app = new TestApp();
        // The database refuses the entry (NOT NULL); the error is dropped, and the entry must not stay pending.
        await app.Get<IAuditService>().LogAsync("Export", "KH", null!);

        // This save succeeds only if the rejected audit entry was not left waiting to be saved
        // again.
        await app.Get<IAddressBookService>().CreateAsync(new Adresar { Nazev = "Beneš" });
        using var db = app.NewDb();
        Assert.Equal("Beneš", db.Adresar.Single().Nazev);
        Assert.Empty(db.AuditLog);
    }

    [Fact]
    public async Task Sazby_dph_se_upravi_pridaji_a_chybejici_smazou()
    {
        using var app = new TestApp();
        var svc = app.Get<ISettingsService>();
        var sazby = await svc.GetVatRatesAsync();
        var zakladni = sazby.Single(s => s.Sazba == 21);
        // The list sent holds the seeded 21% and 12% rates by id and a new 5% rate without an id.
        await svc.UpdateVatRatesAsync(new List<DphSazba>
        {
            new() { Id = zakladni.Id, Sazba = 21, Popis = "Základní", IsDefault = true },
            new() { Id = sazby.Single(s => s.Sazba == 12).Id, Sazba = 12, Popis = "Snížená", IsActive = false },
            new() { Sazba = 5, Popis = "Nová" }
        });
        using var db = app.NewDb();
        // Exactly 5, 12 and 21 remain, so any seeded rate missing from the list was deleted.
        Assert.Equal(new[] { 5, 12, 21 }, db.DphSazby.OrderBy(s => s.Sazba).Select(s => s.Sazba));
        Assert.Equal("Základní", db.DphSazby.Find(zakladni.Id)!.Popis);
        // An existing rate can be switched off without being removed.
        Assert.False(db.DphSazby.Single(s => s.Sazba == 12).IsActive);
    }

    [Fact]
    public async Task Sklad_hledani_bez_diakritiky_a_smazani_kategorie()
    {
        using var app = new TestApp();
        var svc = app.Get<IWarehouseService>();
        var kat = await svc.CreateCategoryAsync(new Kategorie { Nazev = "Spojovací materiál" });
        var sroub = await svc.CreateProductAsync(new Produkt { Nazev = "Šroub M6", KategorieId = kat.Id });
        await svc.CreateProductAsync(new Produkt { Nazev = "Matka M6" });

        // "sroub" finds "Šroub M6" without diacritics and leaves out the other product.
        Assert.Equal("Šroub M6", (await svc.GetProductsAsync("sroub")).Single().Nazev);
        using (var seed = app.NewDb())
        {
            // 501 movements one hour apart, starting at midnight on 1 January 2025.
            seed.SkladovePohyby.AddRange(Enumerable.Range(0, 501).Select(i => new SkladovyPohyb { ProduktId = sroub.Id, Mnozstvi = 1, Datum = new DateTime(2025, 1, 1).AddHours(i) }));
            seed.SaveChanges();
        }
        // Page 11 of size 50 starts after 500 rows, so it holds only the 501st.
        var posledni = await svc.GetMovementsPagedAsync(11, 50);
        // That row is the earliest movement, so movements are listed newest first.
        Assert.Equal((501, new DateTime(2025, 1, 1)), (posledni.TotalCount, posledni.Items.Single().Datum));

        // Deleting a category leaves its products in place with no category.
        await svc.DeleteCategoryAsync(kat.Id);
        using var db = app.NewDb();
        Assert.Null(db.Produkty.Find(sroub.Id)!.KategorieId);
    }
}
