/*
 * Tests for the VAT turnover monitor, the VAT control statement and its XML, and the accounting
 * XML export from IPohodaExportService. Each test inserts a mix of issued and received documents
 * built to land in, or fall out of, a particular total or section. It then calls the service for a
 * company and period and compares the sums, section contents, warnings and serialized attributes.
 * Excluded cases include cancelled documents, documents from another period, another company, or
 * foreign currency without a rate.
 */
using System.Xml.Linq;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;

namespace GalmeRel.Tests.Data;

/// <summary>VAT turnover monitor, VAT control statement (KH1) and its XML, Pohoda XML export.</summary>
public class VatTests
{
    /// <summary>
    /// A fixed day in September 2026 that sets the reporting month or quarter.
    /// </summary>
    private static readonly DateTime Zari = new(2026, 9, 15);

    /// <summary>
    /// Saves documents of any entity type in one context and one save.
    /// </summary>
    private static void Vlozit(TestApp app, params object[] doklady)
    {
        using var db = app.NewDb();
        db.AddRange(doklady);
        db.SaveChanges();
    }

    /// <summary>
    /// Builds an issued invoice from its base and VAT; the gross total is their sum, for example
    /// 1,500,000 + 315,000 = 1,815,000.
    /// </summary>
    private static FakturaVydana V(int firma, string cislo, decimal zaklad, decimal dph, DateTime den, int? adresar = null,
        string stav = StavFaktury.Nezaplaceno, string mena = "CZK", decimal? kurz = null, params SkladZbozi[] polozky) => new()
    {
        FirmaInfoId = firma, CisloFaktury = cislo, CenaCelSDph = zaklad + dph, CenaCelDph = dph, DatumVydani = den,
        DatumUzdp = den, KodAdresare = adresar, Stav = stav, MenaKod = mena, Kurz = kurz, Polozky = polozky.ToList()
    };

    [Fact]
    public async Task Obrat_za_rok_scita_firmy_se_stejnym_ico_a_hlida_limity()
    {
        using var app = new TestApp();
        var a = Sestava.Firma(app, "12345678");
        var b = Sestava.Firma(app, "12345678");
        var jina = Sestava.Firma(app, "99999999");
        var leden = new DateTime(DateTime.Today.Year, 1, 1);
        // Counted: A1 (base 1,500,000), B1 (1,000,000 from a company with the same ICO) and A3
        // (10,000 EUR × 25 = 250,000); left out: the cancelled A2, A4 in EUR without a rate, the
        // other ICO's C1, and A5 from the last day of the previous year.
        Vlozit(app,
            V(a, "A1", 1_500_000m, 315_000m, leden),
            V(b, "B1", 1_000_000m, 210_000m, DateTime.Today),
            V(a, "A2", 900_000m, 0m, leden, stav: StavFaktury.Zruseno),
            V(a, "A3", 10_000m, 0m, leden, mena: "EUR", kurz: 25m),
            V(a, "A4", 1_000m, 0m, leden, mena: "EUR"),
            V(jina, "C1", 5_000_000m, 0m, leden),
            V(a, "A5", 5_000_000m, 0m, leden.AddDays(-1)));

        var r = await app.Get<IVatMonitorService>().CalculateYearTurnoverAsync(a);

        // 1,500,000 + 1,000,000 + 250,000 = 2,750,000, and the one EUR invoice without a rate is
        // counted separately.
        Assert.Equal((2_750_000m, 1), (r.Obrat, r.PocetBezKurzu));
        // Both limits are crossed by B1, which is dated today.
        Assert.Equal((DateTime.Today, DateTime.Today), (r.DatumPrekroceniRocniho, r.DatumPrekroceniOkamziteho));
        // Payer status starts the day after the limit was crossed.
        Assert.Equal(DateTime.Today.AddDays(1), r.PlatcemOd);
    }

    [Fact]
    public async Task Kontrolni_hlaseni_radi_doklady_do_oddilu_a_xml_je_ma()
    {
        using var app = new TestApp();
        var firma = Sestava.Firma(app, "12345678");
        // The VAT id is stored with lower case and a space, to show that the statement normalizes
        // it.
        var platce = Sestava.Adresa(app, "Plátce", "cz 87654321");
        var obcan = Sestava.Adresa(app, "Občan");
        // FV1 goes to a payer, FV2 to a private person, FV3 is small at 12%, FV4 is cancelled, FV5
        // falls in October, FV6 is at 0% in EUR, FV7 is reverse charge with code "4", and D1 and
        // D2 are supplier invoices from a payer and from a private person.
        Vlozit(app,
            V(firma, "FV1", 10_000m, 2_100m, Zari, platce, polozky: Sestava.Polozka(10_000m, 21)),
            V(firma, "FV2", 20_000m, 4_200m, Zari, obcan, polozky: Sestava.Polozka(20_000m, 21)),
            V(firma, "FV3", 1_000m, 120m, Zari, platce, polozky: Sestava.Polozka(1_000m, 12)),
            V(firma, "FV4", 50_000m, 10_500m, Zari, platce, StavFaktury.Zruseno, polozky: Sestava.Polozka(50_000m, 21)),
            V(firma, "FV5", 50_000m, 10_500m, Zari.AddMonths(1), platce, polozky: Sestava.Polozka(50_000m, 21)),
            V(firma, "FV6", 400m, 0m, Zari, platce, mena: "EUR", kurz: 25m, polozky: Sestava.Polozka(400m, 0)),
            new FakturaVydana { FirmaInfoId = firma, CisloFaktury = "FV7", DatumUzdp = Zari, KodAdresare = platce,
                PrenesenaDanPovinnost = true, KodPredmetuPlneni = "4", Polozky = { Sestava.Polozka(30_000m, 0) } },
            new FakturaPrijata { FirmaInfoId = firma, CisloFaktury = "D1", DatumUzdp = Zari, KodAdresare = platce,
                Polozky = { new SkladZboziPrijata { DphPr = 21, CelkemBez = 20_000m, CelkemDph = 4_200m } } },
            new FakturaPrijata { FirmaInfoId = firma, CisloFaktury = "D2", DatumUzdp = Zari, KodAdresare = obcan,
                Polozky = { new SkladZboziPrijata { DphPr = 21, CelkemBez = 100m, CelkemDph = 21m } } });
        var svc = app.Get<IVatControlStatementService>();

        var r = await svc.GenerateAsync(firma, new VatControlPeriod(2026, Mesic: 9));

        var a4 = Assert.Single(r.A4);
        // Only FV1 is reported line by line, with the VAT id normalized to "CZ87654321".
        Assert.Equal(("CZ87654321", "FV1", 10_000m, 2_100m), (a4.DicProtistrany, a4.CEvidDd, a4.ZakladDane1, a4.Dan1));
        // FV2 fills the 21% columns of the summary section and FV3 the 12% columns; FV4, FV5 and
        // FV6 add nothing to them.
        Assert.Equal((20_000m, 4_200m, 1_000m, 120m), (r.A5.ZakladDane1, r.A5.Dan1, r.A5.ZakladDane2, r.A5.Dan2));
        // The reverse-charge invoice is reported in A1 with its supply code.
        Assert.Equal(("FV7", 30_000m, "4"), (r.A1.Single().CEvidDd, r.A1.Single().ZakladDane1, r.A1.Single().KodPredmetuPlneni));
        Assert.Equal(("D1", 4_200m), (r.B2.Single().CEvidDd, r.B2.Single().Dan1));
        // The private person's supplier invoice is summed in B3, while the payer's goes line by
        // line into B2.
        Assert.Equal((100m, 21m), (r.B3.ZakladDane1, r.B3.Dan1));
        Assert.Equal(new[] { "A4_BEZ_DIC" }, r.Warnings.Select(w => w.Kod));

        var xml = XDocument.Parse(svc.SerializeToXml(r)).Root!.Element("DPHKH1")!;
        string? A(string veta, string atribut) => xml.Element(veta)?.Attribute(atribut)?.Value;
        // Form "B" marks a regular filing for month 9.
        Assert.Equal(("2026", "9", "B"), (A("VetaD", "rok"), A("VetaD", "mesic"), A("VetaD", "khdph_forma")));
        // The XML carries the VAT id without "CZ", and the tax office code comes from the company.
        Assert.Equal(("451", "12345678", "F"), (A("VetaP", "c_ufo"), A("VetaP", "dic"), A("VetaP", "typ_ds")));
        // Amounts are written as whole numbers without decimals.
        Assert.Equal(("87654321", "10000", "2100"), (A("VetaA4", "dic_odb"), A("VetaA4", "zakl_dane1"), A("VetaA4", "dan1")));
        Assert.Equal(("20000", "1000"), (A("VetaA5", "zakl_dane1"), A("VetaA5", "zakl_dane2")));
        Assert.Equal(("30000", "4"), (A("VetaA1", "zakl_dane1"), A("VetaA1", "kod_pred_pl")));
        Assert.Equal("4200", A("VetaB2", "dan1"));
        Assert.Equal("100", A("VetaB3", "zakl_dane1"));
    }

    [Fact]
    public async Task Kontrolni_hlaseni_varuje_u_neplatce_bez_kurzu_a_prenesene_bez_kodu()
    {
        using var app = new TestApp();
        int firma;
        using (var db = app.NewDb())
        {
            // A company without ICO, VAT id, tax office or VAT-payer status, to set off the
            // company warnings.
            var f = new FirmaInfo { Nazev = "Jan Novák", SubjektTyp = Core.Enums.SubjektTyp.Sro };
            db.FirmaInfo.Add(f);
            db.SaveChanges();
            firma = f.Id;
        }
        var odberatel = Sestava.Adresa(app, "Odběratel", "CZ87654321");
        // FV1 is in EUR without a rate, and FV2 is reverse charge without a supply code.
        Vlozit(app,
            V(firma, "FV1", 1_000m, 0m, Zari, odberatel, mena: "EUR", polozky: Sestava.Polozka(1_000m, 21)),
            new FakturaVydana { FirmaInfoId = firma, CisloFaktury = "FV2", DatumUzdp = Zari, KodAdresare = odberatel,
                PrenesenaDanPovinnost = true, Polozky = { Sestava.Polozka(5_000m, 0) } });
        var svc = app.Get<IVatControlStatementService>();

        var r = await svc.GenerateAsync(firma, new VatControlPeriod(2026, Ctvrtleti: 3), VatControlFilingType.Opravne);

        // Company warnings come first, then the document warnings, in this order.
        Assert.Equal(new[] { "NENI_PLATCE_DPH", "CHYBI_DIC_FIRMY", "CHYBI_FINANCNI_URAD", "CHYBI_KURZ", "A1_BEZ_KODU" },
            r.Warnings.Select(w => w.Kod));
        // Neither problem document reaches A1 or A5.
        Assert.True(r.A1.Count == 0 && r.A5.IsEmpty);
        var vetaD = XDocument.Parse(svc.SerializeToXml(r)).Descendants("VetaD").Single();
        // A quarterly period writes "ctvrt" instead of a month, and a corrective filing is form
        // "O".
        Assert.Equal(("3", "O"), (vetaD.Attribute("ctvrt")?.Value, vetaD.Attribute("khdph_forma")?.Value));
        // An unknown company id throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.GenerateAsync(999, new VatControlPeriod(2026, 9)));
    }

    [Fact]
    public async Task Pohoda_export_vydanych_faktur_za_obdobi()
    {
        using var app = new TestApp();
        var firma = Sestava.Firma(app, "12345678");
        var odberatel = Sestava.Adresa(app, "Odběratel", "CZ87654321");
        // Two lines, 1000 at 21% and 100 at 12%, for a base of 1100 and VAT of 222.
        var f = V(firma, "FV1", 1_100m, 222m, Zari, odberatel, polozky: [Sestava.Polozka(1_000m, 21), Sestava.Polozka(100m, 12)]);
        (f.Platba, f.VariabilniSymbol) = ("Hotově", "2026001");
        // The cancelled FV2 and FV3 from October must not be exported.
        Vlozit(app, f,
            V(firma, "FV2", 500m, 0m, Zari, stav: StavFaktury.Zruseno),
            V(firma, "FV3", 500m, 0m, Zari.AddMonths(1)));

        var xml = XDocument.Parse(await app.Get<IPohodaExportService>()
            .ExportInvoicesAsync(firma, new DateTime(2026, 9, 1), new DateTime(2026, 9, 30)));

        XNamespace inv = "http://www.stormware.cz/schema/version_2/invoice.xsd", typ = "http://www.stormware.cz/schema/version_2/type.xsd";
        Assert.Equal("12345678", xml.Root!.Attribute("ico")?.Value);
        var faktura = Assert.Single(xml.Descendants(inv + "invoice"));
        string? H(XName n) => faktura.Descendants(n).FirstOrDefault()?.Value;
        // The due date comes out 14 days after the issue date, and "Hotově" maps to "cash".
        Assert.Equal(("FV1", "2026001", "2026-09-15", "2026-09-29", "cash"),
            (H(typ + "numberRequested"), H(inv + "symVar"), H(inv + "dateTax"), H(inv + "dateDue"), H(typ + "paymentType")));
        Assert.Equal(("Odběratel", "CZ87654321"), (H(typ + "company"), H(typ + "dic")));
        // Each line gets its rate class: 21% is high and 12% is low.
        Assert.Equal(new[] { "high", "low" }, faktura.Descendants(inv + "rateVAT").Select(e => e.Value));
        // The totals per rate class: 1000 with 210 VAT, and 100 with 12.
        Assert.Equal(("1000", "210", "100", "12"), (H(typ + "priceHigh"), H(typ + "priceHighVAT"), H(typ + "priceLow"), H(typ + "priceLowVAT")));
        // Exporting for an unknown company throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            app.Get<IPohodaExportService>().ExportInvoicesAsync(999, Zari, Zari));
    }
}
