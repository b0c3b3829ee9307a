using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;

namespace GalmeRel.Tests.Data;

/// <summary>Address book, audit log, settings and VAT rates, warehouse, companies.</summary>
public class RecordsTests
{
    [Fact]
    public async Task Adresar_zalozeni_hledani_uprava_a_smazani()
    {
        using var app = new TestApp();
        var svc = app.Get<IAddressBookService>();
        Assert.Equal(1, await svc.GetNextIdAsync());
        var a = await svc.CreateAsync(new Adresar { Nazev = "Čížek a syn", Mesto = "Plzeň", Ico = "11111111" });
        await svc.CreateAsync(new Adresar { Nazev = "Beneš", Mesto = "Brno" });
        await svc.CreateAsync(new Adresar { Nazev = "Adam", Mesto = "Plzeň" });

        Assert.Equal(new[] { "Adam", "Čížek a syn" }, (await svc.SearchAsync("plzen")).Select(x => x.Nazev));
        Assert.Equal(3, (await svc.SearchAsync(" ")).Count);
        var strana = await svc.SearchPagedAsync("", 2, 2);
        Assert.Equal((3, "Čížek a syn"), (strana.TotalCount, strana.Items.Single().Nazev));
        Assert.Equal(4, await svc.GetNextIdAsync());

        await svc.UpdateAsync(new Adresar { Id = a.Id, Nazev = "Čížek s.r.o.", Dic = "CZ11111111" });
        var upravena = await svc.GetByIdAsync(a.Id);
        Assert.Equal(("Čížek s.r.o.", "CZ11111111", null), (upravena!.Nazev, upravena.Dic, upravena.Mesto));

        // Faktura smazaného odběratele zůstane, jen bez odkazu.
        var f = Sestava.Vydana(app, Sestava.Firma(app), "FV1", 100m, adresar: a.Id);
        await svc.DeleteAsync(a.Id);
        Assert.Null(await svc.GetByIdAsync(a.Id));
        using var db = app.NewDb();
        Assert.Null(db.FakturyVydane.Find(f.Id)!.KodAdresare);
    }

    [Fact]
    public async Task Auditni_log_zapis_hledani_obdobi_a_uklid()
    {
        using var app = new TestApp();
        var svc = app.Get<IAuditService>();
        await svc.LogAsync("Vytvoření", "Faktura", "Faktura FV1 vystavena", "Firma A", 7);
        await svc.LogAsync("Smazání", "Adresář", "Kontakt odstraněn");
        using (var db = app.NewDb())
        {
            db.AuditLog.Add(new AuditLog { Datum = DateTime.Now.AddDays(-400), Akce = "Starý", Oblast = "Faktura", Popis = "dávno" });
            db.SaveChanges();
        }

        Assert.Equal(3, (await svc.GetLogsAsync()).Count);
        Assert.Equal(new[] { "Smazání" }, (await svc.GetLogsAsync("adresar")).Select(l => l.Akce));
        Assert.Equal(2, (await svc.GetLogsAsync("faktura")).Count);
        Assert.Equal("Starý", (await svc.GetLogsAsync(datumDo: DateTime.Today.AddDays(-300))).Single().Akce);
        Assert.Equal(2, (await svc.GetLogsAsync(datumOd: DateTime.Today, datumDo: DateTime.Today)).Count);
        Assert.Single((await svc.GetLogsAsync(maxCount: 1)));
        var strana = await svc.GetLogsPagedAsync(pageNumber: 2, pageSize: 2);
        Assert.Equal((3, "Starý"), (strana.TotalCount, strana.Items.Single().Akce));

        await svc.CleanupAsync(365);
        Assert.DoesNotContain(await svc.GetLogsAsync(), l => l.Akce == "Starý");
        Assert.Equal(7, (await svc.GetLogsAsync("FV1")).Single().RelatedId);
    }

    [Fact]
    public async Task Nastaveni_a_sazby_dph()
    {
        using var app = new TestApp();
        var svc = app.Get<ISettingsService>();
        var n = await svc.GetSettingsAsync();
        Assert.Equal((14, "ks", 21), (n.DnuSplatnosti, n.MernaJednotka, n.Dph1));
        await svc.UpdateSettingsAsync(new Nastaveni { Id = n.Id, DnuSplatnosti = 30, MernaJednotka = "h", Dph1 = 21, VychoziPocetZaznamu = 100 });
        using (var db = app.NewDb())
            Assert.Equal((30, "h", 100), (db.Nastaveni.Single().DnuSplatnosti, db.Nastaveni.Single().MernaJednotka, db.Nastaveni.Single().VychoziPocetZaznamu));

        var sazby = await svc.GetVatRatesAsync();
        Assert.Equal(new[] { 0, 10, 12, 15, 21 }, sazby.Select(s => s.Sazba));
        var zakladni = sazby.Single(s => s.Sazba == 21);
        await svc.UpdateVatRatesAsync(new List<DphSazba>
        {
            new() { Id = zakladni.Id, Sazba = 21, Popis = "Základní", IsDefault = true },
            new() { Id = sazby.Single(s => s.Sazba == 12).Id, Sazba = 12, Popis = "Snížená", IsActive = false },
            new() { Sazba = 5, Popis = "Nová" }
        });
        using (var db = app.NewDb())
        {
            Assert.Equal(new[] { 5, 12, 21 }, db.DphSazby.OrderBy(s => s.Sazba).Select(s => s.Sazba));
            Assert.Equal("Základní", db.DphSazby.Find(zakladni.Id)!.Popis);
            Assert.False(db.DphSazby.Single(s => s.Sazba == 12).IsActive);
        }
    }

    [Fact]
    public async Task Sklad_produkty_kategorie_prijem_vydej_a_statistiky()
    {
        using var app = new TestApp();
        var svc = app.Get<IWarehouseService>();
        var kat = await svc.CreateCategoryAsync(new Kategorie { Nazev = "Spojovací materiál" });
        var sroub = await svc.CreateProductAsync(new Produkt { Nazev = "Šroub M6", KategorieId = kat.Id, NakupniCena = 2m, MinimalniMnozstvi = 10 });
        var matka = await svc.CreateProductAsync(new Produkt { Nazev = "Matka M6", NakupniCena = 1m, SkladoveMnozstvi = 100 });
        await svc.CreateProductAsync(new Produkt { Nazev = "Montáž", Typ = ProduktTyp.Sluzba, NakupniCena = 500m, SkladoveMnozstvi = 1 });

        await svc.CreateMovementAsync(new SkladovyPohyb { ProduktId = sroub.Id, TypPohybu = "Příjem", Mnozstvi = 10 });
        await svc.CreateMovementAsync(new SkladovyPohyb { ProduktId = sroub.Id, TypPohybu = "Výdej", Mnozstvi = 3 });
        await svc.UpdateStockAsync(matka.Id, -20);

        Assert.Equal(7m, (await svc.GetProductByIdAsync(sroub.Id))!.SkladoveMnozstvi);
        Assert.Equal(2, (await svc.GetMovementsAsync(sroub.Id)).Count);
        Assert.Equal(2, (await svc.GetMovementsPagedAsync(1, 5)).TotalCount);
        Assert.Equal((3, 1, 7 * 2m + 80 * 1m), (await svc.GetProductCountAsync(), await svc.GetLowStockCountAsync(), await svc.GetTotalStockValueAsync()));

        Assert.Equal("Šroub M6", (await svc.GetProductsAsync("sroub")).Single().Nazev);
        Assert.Equal(sroub.Id, (await svc.GetProductsAsync(kategorieId: kat.Id)).Single().Id);
        Assert.Equal("Montáž", (await svc.GetProductsAsync(typ: ProduktTyp.Sluzba)).Single().Nazev);
        Assert.Equal(3, (await svc.GetProductsPagedAsync(pageSize: 2)).TotalCount);

        await svc.UpdateCategoryAsync(new Kategorie { Id = kat.Id, Nazev = "Šrouby" });
        Assert.Equal("Šrouby", (await svc.GetCategoriesAsync()).Single().Nazev);
        await svc.DeleteCategoryAsync(kat.Id);
        await svc.DeleteProductAsync(matka.Id);
        Assert.Equal(2, await svc.GetProductCountAsync());
        Assert.False((await svc.GetProductByIdAsync(matka.Id))!.IsActive);
        using var db = app.NewDb();
        Assert.Null(db.Produkty.Find(sroub.Id)!.KategorieId);
    }

    [Fact]
    public async Task Firmy_zalozeni_aktualni_hledani_uprava_a_smazani()
    {
        using var app = new TestApp();
        var svc = app.Get<ICompanyService>();
        Assert.Null(await svc.GetCurrentAsync());
        var prvni = await svc.CreateAsync(new FirmaInfo { Nazev = "Zeta s.r.o.", Ico = "11111111" });
        var druha = await svc.CreateAsync(new FirmaInfo { Nazev = "Alfa a.s." });

        Assert.Equal(new[] { "Alfa a.s.", "Zeta s.r.o." }, (await svc.GetAllAsync()).Select(f => f.Nazev));
        Assert.Equal(prvni.Id, (await svc.GetCurrentAsync())!.Id);
        Assert.Equal(druha.Id, (await svc.GetByNameAsync("Alfa a.s."))!.Id);

        await svc.UpdateAsync(new FirmaInfo { Id = prvni.Id, Nazev = "Zeta s.r.o.", Ico = "22222222", FakturaPred = "ZT" });
        using (var db = app.NewDb())
            Assert.Equal(("22222222", "ZT"), (db.FirmaInfo.Find(prvni.Id)!.Ico, db.FirmaInfo.Find(prvni.Id)!.FakturaPred));

        await svc.DeleteAsync(prvni.Id);
        Assert.Null(await svc.GetByIdAsync(prvni.Id));
        Assert.Equal(druha.Id, (await svc.GetCurrentAsync())!.Id);
    }
}
