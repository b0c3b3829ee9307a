/*
 * Table-driven checks of document calculations. They cover VAT from net or gross with rounding to
 * the haléř, the VAT recap per rate, invoice numbers and variable symbols, document titles and
 * legal texts, and VAT status at issue. They also cover invoice status from payments,
 * payment-method text, conversion to Kč and parsing of the ČNB rate list.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;

namespace GalmeRel.Tests.CoreTests;

/// <summary>VAT, VAT recap, numbering, titles, invoice status, payment method, currency.</summary>
public class DokladyTests
{
    /// <summary>
    /// Dates are parsed with the invariant culture, so the ISO strings in InlineData don't depend
    /// on the machine locale. Null stays null.
    /// </summary>
    private static DateTime? D(string? s) => s is null ? null : DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void Dph_z_ceny_bez_a_s_dph_a_soucet_polozek()
    {
        var k = new VatCalculator();
        // Unit price rounded first; total VAT from the rounded total net (6.31, not 3 × 2.10).
        Assert.Equal(new VatResult(10.01m, 2.10m, 12.11m, 30.03m, 6.31m, 36.34m), k.CalculateFromNet(10.005m, 3, 21));
        // From gross: 121 at 21 % gives 100 net and 21 VAT per unit, tripled exactly.
        Assert.Equal(new VatResult(100m, 21m, 121m, 300m, 63m, 363m), k.CalculateFromGross(121m, 3, 21));
        // 100 gross at 12 %: 100 / 1.12 = 89.2857 rounds to 89.29, and the VAT of 10.71 keeps the
        // total at exactly 100.
        Assert.Equal(new VatResult(89.29m, 10.71m, 100m, 89.29m, 10.71m, 100m), k.CalculateFromGross(100m, 1, 12));
        // Summed unrounded, rounded once.
        var s = k.SumLineItems([(10.004m, 2.104m, 12.108m), (0.003m, 0.003m, 0.006m)]);
        // 10.004 + 0.003 = 10.007 → 10.01 and 2.104 + 0.003 = 2.107 → 2.11. Rounding each line
        // first would give 10.00 and 2.10.
        Assert.Equal((10.01m, 2.11m, 12.11m), (s.Item1, s.Item2, s.Item3));
        // Halves round away from zero: -0.005 → -0.01 and 0.005 → 0.01.
        Assert.Equal((-0.01m, 0.01m), (VatCalculator.Haler(-0.005m), VatCalculator.Haler(0.005m)));
    }

    /// <summary>
    /// A line item carrying only its rate and totals, which is all the recap reads.
    /// </summary>
    private static SkladZbozi P(int sazba, decimal bez, decimal dph, decimal s) =>
        new() { DphPr = sazba, CelkemBez = bez, CelkemDph = dph, CelkemS = s };

    [Theory]
    [InlineData("EUR", 25.1, 793.41)]
    [InlineData("CZK", 25.1, null)]
    [InlineData("EUR", null, null)]
    public void Rekapitulace_dph_po_sazbach(string mena, double? kurz, double? dphKc)
    {
        var radky = RekapitulaceDph.Sestav(
            [P(12, 200m, 24m, 224m), P(21, 100m, 21m, 121m), P(0, 30m, 0m, 30m), P(15, 0m, 0m, 0m), P(21, 50.5m, 10.61m, 61.11m)],
            mena, (decimal?)kurz);

        // Rows are grouped per rate and sorted by rate descending. The 15 % line of all zeros
        // drops out, while 0 % with a non-zero net stays.
        Assert.Equal([21, 12, 0], radky.Select(r => r.Sazba));
        // The 21 % row sums 100 + 50.5 = 150.5 net, 21 + 10.61 = 31.61 VAT and 182.11 gross. The
        // VAT in Kč appears only for EUR with a rate: 31.61 × 25.1 = 793.411 → 793.41.
        Assert.Equal(new RadekRekapitulaceDph(21, 150.5m, 31.61m, 182.11m, (decimal?)dphKc), radky[0]);
    }

    /// <summary>
    /// The recap belongs only on a VAT payer's document without reverse charge.
    /// </summary>
    [Theory]
    [InlineData(DphStatus.PlatceDph, false, true)]
    [InlineData(DphStatus.NePlatceDph, false, false)]
    [InlineData(DphStatus.PlatceDph, true, false)]
    public void Rekapitulace_patri_na_doklad(DphStatus stav, bool prenesena, bool ano) =>
        Assert.Equal(ano, RekapitulaceDph.PatriNaDoklad(stav, prenesena));

    [Fact]
    public void Cislo_faktury_a_variabilni_symbol()
    {
        // Generate adds one to the last number and wraps it in prefix and suffix: FV + 101 + -R,
        // or 2026 + 5802. Null prefix and suffix act as empty. The variable symbol keeps only the
        // digits.
        var g = new InvoiceNumberGenerator();
        Assert.Equal("FV101-R", g.Generate("FV", 100, "-R"));
        Assert.Equal("20265802", g.Generate("2026", 5801, ""));
        Assert.Equal("6", g.Generate(null!, 5, null!));
        Assert.Equal("20260012", InvoiceNumberGenerator.VariabilniSymbolZCisla("FV-2026/0012-R"));
    }

    /// <summary>
    /// A payer's ordinary invoice up to 10 000 Kč is a simplified tax document, and anything above
    /// is a full one. A EUR amount is converted first: 400.01 × 25 = 10 000.25. Reverse charge and
    /// identified persons get the full title, non-payers get "Doklad", and credit notes and advance
    /// invoices have their own titles.
    /// </summary>
    [Theory]
    [InlineData(DphStatus.PlatceDph, null, 10000.0, false, null, null, "Zjednodušený daňový doklad")]
    [InlineData(DphStatus.PlatceDph, null, 10000.01, false, null, null, "Faktura - daňový doklad")]
    [InlineData(DphStatus.PlatceDph, null, 400.01, false, "EUR", 25.0, "Faktura - daňový doklad")]
    [InlineData(DphStatus.PlatceDph, null, 100.0, true, null, null, "Faktura - daňový doklad")]
    [InlineData(DphStatus.IdentifikovanaOsoba, null, 100.0, false, null, null, "Faktura - daňový doklad")]
    [InlineData(DphStatus.NePlatceDph, null, 100000.0, false, null, null, "Doklad")]
    [InlineData(DphStatus.NePlatceDph, DokladTyp.DobropisDanovyDoklad, -100.0, false, null, null, "Dobropis – opravný doklad")]
    [InlineData(DphStatus.PlatceDph, DokladTyp.DobropisDanovyDoklad, -100.0, false, null, null, "Dobropis - opravný daňový doklad")]
    [InlineData(DphStatus.NePlatceDph, DokladTyp.ZalohovaFaktura, 100.0, false, null, null, "Zálohová faktura")]
    public void Titulek_dokladu(DphStatus stav, DokladTyp? typ, double castka, bool prenesena, string? mena, double? kurz, string titulek) =>
        Assert.Equal(titulek, new DocumentTitleService().GetDocumentTitle(stav, typ, (decimal)castka, prenesena, mena, (decimal?)kurz));

    [Fact]
    public void Pravni_texty_dokladu()
    {
        var s = new DocumentTitleService();
        // The reason is trimmed, and the date and reason parts drop out when missing. A blank
        // original number yields no text.
        Assert.Equal("Opravuje doklad č. FV7 ze dne 5. 3. 2025. Důvod opravy: sleva", s.GetCorrectionText("FV7", new DateTime(2025, 3, 5), " sleva "));
        Assert.Equal("Opravuje doklad č. FV7.", s.GetCorrectionText("FV7", null, " "));
        Assert.Null(s.GetCorrectionText(" ", DateTime.Today, "sleva"));
        Assert.Equal("Zapsáno v obchodním rejstříku vedeném Krajským soudem v Brně, sp. zn. C 123",
            s.GetLegalRegistrationText(SubjektTyp.Sro, "Krajským soudem v Brně", "C 123"));
        Assert.StartsWith("Zapsáno ve spolkovém rejstříku", s.GetLegalRegistrationText(SubjektTyp.Spolek, "KS", "L 1"));
        Assert.StartsWith("Zapsáno ve veřejném rejstříku", s.GetLegalRegistrationText(SubjektTyp.NadacniFond, "KS", "N 1"));
        Assert.StartsWith("Fyzická osoba podnikající", s.GetLegalRegistrationText(SubjektTyp.Osvc, null, "C 1"));
        // Without a file number there is no registration text, even for a company type that has a
        // register.
        Assert.Null(s.GetLegalRegistrationText(SubjektTyp.Sro, "KS", null));
        Assert.Equal("Daň odvede zákazník (§92a zákona č. 235/2004 Sb., o DPH)", s.GetReverseChargeText(true));
        Assert.Equal("Není plátce DPH", s.GetNonVatPayerDisclaimer(DphStatus.NePlatceDph));
        Assert.StartsWith("Identifikovaná osoba", s.GetNonVatPayerDisclaimer(DphStatus.IdentifikovanaOsoba));
        Assert.Null(s.GetNonVatPayerDisclaimer(DphStatus.PlatceDph));
        Assert.Equal((true, false), (s.IsTaxDocument(DphStatus.IdentifikovanaOsoba), s.IsTaxDocument(DphStatus.NePlatceDph)));
    }

    /// <summary>
    /// A whitespace title counts as missing. Days are compared without the time, so a supply at
    /// midnight on 10 Jan matches the 15:00 reference and takes the current status.
    /// </summary>
    [Theory]
    // A stored title decides first (the non-payer credit-note title as GetDocumentTitle gives it).
    [InlineData("Dobropis – opravný doklad", true, DphStatus.PlatceDph, null, DphStatus.NePlatceDph)]
    [InlineData("Zjednodušený daňový doklad", false, DphStatus.NePlatceDph, null, DphStatus.PlatceDph)]
    [InlineData(null, true, DphStatus.NePlatceDph, null, DphStatus.PlatceDph)]
    [InlineData(null, false, DphStatus.NePlatceDph, "2025-01-20", DphStatus.NePlatceDph)]
    // Supply before the registration day (10 Jan) is a non-payer's; on the day it is the payer's.
    [InlineData(null, false, DphStatus.PlatceDph, "2025-01-09", DphStatus.NePlatceDph)]
    [InlineData(" ", false, DphStatus.IdentifikovanaOsoba, "2025-01-10", DphStatus.IdentifikovanaOsoba)]
    public void Stav_dph_pri_vystaveni(string? titulek, bool neseDph, DphStatus soucasny, string? plneni, DphStatus cekany)
        => Assert.Equal(cekany, DphStavDokladu.PriVystaveni(titulek, neseDph, false, D(plneni), soucasny, new DateTime(2025, 1, 10, 15, 0, 0)));

    /// <summary>
    /// Status comes from the paid amount against the total. Credit notes work the same with
    /// negative signs, so -400 of -1000 is partial.
    /// </summary>
    [Theory]
    [InlineData(0, 100, StavFaktury.Nezaplaceno)]
    [InlineData(40, 100, StavFaktury.CastecneZaplaceno)]
    [InlineData(100, 100, StavFaktury.Zaplaceno)]
    [InlineData(-1000, -1000, StavFaktury.Zaplaceno)]
    [InlineData(-400, -1000, StavFaktury.CastecneZaplaceno)]
    public void Stav_faktury_z_plateb(int zaplaceno, int castka, string stav) =>
        Assert.Equal(stav, StavFaktury.ZPlateb(zaplaceno, castka));

    /// <summary>
    /// With a total of 100, the first full payment stamps its own date and an existing date is
    /// kept. Dropping to a partial payment keeps the date, zero paid clears it, and a cancelled
    /// invoice is left as it is.
    /// </summary>
    [Theory]
    [InlineData(StavFaktury.Nezaplaceno, null, 100, "2025-02-03", StavFaktury.Zaplaceno, "2025-02-03")]
    [InlineData(StavFaktury.CastecneZaplaceno, "2025-01-05", 100, null, StavFaktury.Zaplaceno, "2025-01-05")]
    [InlineData(StavFaktury.Zaplaceno, "2025-01-05", 50, "2025-02-03", StavFaktury.CastecneZaplaceno, "2025-01-05")]
    [InlineData(StavFaktury.Zaplaceno, "2025-01-05", 0, "2025-02-03", StavFaktury.Nezaplaceno, null)]
    [InlineData(StavFaktury.Zruseno, "2025-01-05", 100, "2025-02-03", StavFaktury.Zruseno, "2025-01-05")]
    public void Stav_a_datum_zaplaceni_podle_plateb(string stav, string? datum, int zaplaceno, string? datumPlatby, string novy, string? novyDatum) =>
        Assert.Equal((novy, D(novyDatum)), StavFaktury.PodlePlateb(stav, D(datum), zaplaceno, 100m, D(datumPlatby)));

    /// <summary>
    /// After the amount changes, 100 paid of 150 is partial again, a missing status with nothing
    /// paid becomes unpaid, and a cancelled invoice stays cancelled.
    /// </summary>
    [Theory]
    [InlineData(StavFaktury.Zaplaceno, 100, 150, StavFaktury.CastecneZaplaceno)]
    [InlineData(null, 0, 100, StavFaktury.Nezaplaceno)]
    [InlineData(StavFaktury.Zruseno, 100, 150, StavFaktury.Zruseno)]
    public void Stav_po_zmene_castky(string? stav, int zaplaceno, int castka, string novy) =>
        Assert.Equal(novy, StavFaktury.PoZmeneCastky(stav, zaplaceno, castka));

    [Fact]
    public void Zdanitelna_plneni_bez_zrusenych_a_zaloh()
    {
        FakturaVydana F(int id, string? stav, string? typ) => new() { Id = id, Stav = stav, DokladTyp = typ };
        var faktury = new[]
        {
            F(1, StavFaktury.Zaplaceno, null), F(2, StavFaktury.Zruseno, null), F(3, StavFaktury.ZalohovaFaktura, null),
            F(4, StavFaktury.Nezaplaceno, "Zálohová faktura"), F(5, StavFaktury.Nezaplaceno, "Faktura - daňový doklad"),
        };
        // Taxable supplies exclude cancelled invoices and advance invoices, whether the advance is
        // marked by status or by document type. The query extension and the per-invoice check must
        // agree.
        Assert.Equal([1, 5], faktury.AsQueryable().JenZdanitelnaPlneni().Select(f => f.Id));
        Assert.Equal([1, 5], faktury.Where(f => StavFaktury.JeZdanitelnePlneni(f.Stav!, f.DokladTyp)).Select(f => f.Id));
    }

    [Theory]
    [InlineData("hotově nebo kartou", PaymentMethod.Hotove, "Hotově")]
    [InlineData("Platební karta", PaymentMethod.Kartou, "Kartou")]
    [InlineData("Bankovní převod", PaymentMethod.Prevodem, "Převodem")]
    [InlineData(" prevodem ", PaymentMethod.Prevodem, "Převodem")]
    [InlineData("1", PaymentMethod.Hotove, "Hotově")]
    [InlineData("7", null, "7")]
    [InlineData(null, null, null)]
    public void Zpusob_platby_z_textu(string? text, PaymentMethod? zpusob, string? zpet)
    {
        // Text is matched loosely, ignoring case, surrounding spaces and missing diacritics, and
        // also accepts synonyms such as card or bank transfer. "1" reads as cash. Unknown text
        // gives no method but is shown back unchanged.
        Assert.Equal(zpusob, ZpusobPlatby.Precti(text));
        Assert.Equal(zpet, ZpusobPlatby.TextZUlozeneho(text));
    }

    [Theory]
    [InlineData(100.0, " czk ", 0.0, 100.0)]
    [InlineData(10.01, "EUR", 25.123, 251.48)]
    [InlineData(100.0, "EUR", null, null)]
    public void Prepocet_meny_na_kc(double castka, string? mena, double? kurz, double? kc)
    {
        // Only EUR counts as foreign. CZK, trimmed and in any case, returns the amount unchanged
        // even with a rate of 0. EUR needs a rate: 10.01 × 25.123 = 251.48123 → 251.48.
        Assert.Equal((decimal?)kc, MenaPrepocet.NaKc((decimal)castka, mena, (decimal?)kurz));
        Assert.Equal(mena?.Trim() == "EUR", MenaPrepocet.JeCiziMena(mena));
    }

    /// <summary>
    /// Sample rate list: EUR quoted per 1 unit, JPY per 100 units, and one entry with amount 0.
    /// </summary>
    private const string KurzovniListek = """
        {"rates":[
          {"validFor":"2025-01-02","order":1,"country":"EMU","currency":"euro","amount":1,"currencyCode":"EUR","rate":25.185},
          {"validFor":"2025-01-02","amount":100,"currencyCode":"JPY","rate":15.50},
          {"validFor":"2025-01-02","amount":0,"currencyCode":"XXX","rate":1}]}
        """;

    [Theory]
    [InlineData("jpy", 0.155)]
    [InlineData("XXX", null)]
    [InlineData("USD", null)]
    public void Kurz_z_odpovedi_cnb(string mena, double? kurz)
    {
        // The rate is divided by the amount: 15.50 / 100 = 0.155 Kč per yen. The code matches in
        // any case, while amount 0 or a missing currency gives null.
        var k = CnbRateService.Parse(KurzovniListek, mena);
        Assert.Equal((decimal?)kurz, k?.KcZaJednotku);
        // The result carries the upper-case code and the validFor date.
        if (k != null) Assert.Equal((mena.ToUpperInvariant(), new DateTime(2025, 1, 2)), (k.Mena, k.PlatnyPro));
    }

    [Fact]
    public void Odpoved_cnb_bez_kurzu_nebo_poskozena()
    {
        // A response without rates gives null, while text that isn't JSON throws.
        Assert.Null(CnbRateService.Parse("""{"error":"x"}""", "EUR"));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => CnbRateService.Parse("<html>", "EUR"));
    }
}
