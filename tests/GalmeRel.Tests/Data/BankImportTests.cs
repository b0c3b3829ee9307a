/*
 * Tests bank statement import: reading CSV exports in each supported format, matching incoming
 * payments to the company's unpaid issued invoices by variable symbol and remaining amount, and
 * confirming matches so the invoices are paid. Each test runs on its own TestApp database filled
 * through Sestava. The view-model test drives the same steps through its commands, where
 * parse-and-match must run before confirm. Soubor writes each CSV in the encoding its export uses.
 */
using System.Text;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;

namespace GalmeRel.Tests.Data;

public class BankImportTests
{
    private static string Soubor(string obsah, bool cp1250 = false)
    {
        // The code-pages provider is needed for Windows-1250 on .NET; without it,
        // GetEncoding(1250) throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var cesta = Path.Combine(TestData.Dir, Guid.NewGuid().ToString("N") + ".csv");
        // Files that are not Windows-1250 are UTF-8 with a BOM.
        File.WriteAllBytes(cesta, (cp1250 ? Encoding.GetEncoding(1250) : new UTF8Encoding(true)).GetBytes(obsah));
        return cesta;
    }

    [Fact]
    public async Task Vypis_se_rozebere_sparuje_a_potvrzene_platby_zaplati_faktury()
    {
        using var app = new TestApp();
        var firma = Sestava.Firma(app);
        var f1 = Sestava.Vydana(app, firma, "FV1", 1210m, vs: "1");
        var f2 = Sestava.Vydana(app, firma, "FV2", 500m, vs: "2");
        var vm = app.Get<BankImportViewModel>();
        vm.SelectedFormat = BankFormat.Fio;
        // Amounts use a space as thousands separator and a comma for decimals; the third line is
        // an outgoing payment.
        vm.SelectedFilePath = Soubor("\"accountId\";\"2100000000\"\n\n" +
            "\"ID pohybu\";\"Datum\";\"Objem\";\"Měna\";\"Protiúčet\";\"Název protiúčtu\";\"Kód banky\";\"VS\";\"Zpráva pro příjemce\"\n" +
            "\"1\";\"10.09.2026\";\"1 210,00\";\"CZK\";\"123\";\"Odběratel\";\"0100\";\"1\";\"FV1\"\n" +
            "\"2\";\"11.09.2026\";\"300,00\";\"CZK\";\"456\";\"Jiný\";\"0800\";\"2\";\"\"\n" +
            "\"3\";\"12.09.2026\";\"-99,00\";\"CZK\";\"\";\"\";\"\";\"\";\"nákup\"\n");

        await vm.ParseAndMatchCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        Assert.True(vm.IsParsed);
        // 1210 with VS 1 pays FV1 in full. 300 with VS 2 does not match the 500 owed on FV2, and
        // the outgoing line does not match either. A match found is already marked as confirmed.
        Assert.Equal((3, 1, 2, 1210m, 1), (vm.TotalCount, vm.MatchedCount, vm.UnmatchedCount, vm.MatchedTotal, vm.ConfirmedCount));
        Assert.Equal(f1.Id, vm.Matches[0].SpojenaFaktura!.Id);
        Assert.Contains("neodpovídá", vm.Matches[1].DuvodNespojeni);

        // Confirming writes only the confirmed match and then empties the list.
        await vm.ConfirmMatchesCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        Assert.Empty(vm.Matches);
        using var db = app.NewDb();
        var zaplacena = db.FakturyVydane.Find(f1.Id)!;
        // The payment date is taken from the transaction's date.
        Assert.Equal((StavFaktury.Zaplaceno, new DateTime(2026, 9, 10)), (zaplacena.Stav, zaplacena.DatumZaplaceni));
        Assert.Equal(StavFaktury.Nezaplaceno, db.FakturyVydane.Find(f2.Id)!.Stav);
        Assert.Single(db.FakturyVydanePlatby);
        Assert.Contains(db.AuditLog, l => l.Oblast == "BankImport");
    }

    /// <summary>Each bank's export: intro lines, its own column names, an outgoing line, then the payment.</summary>
    [Theory]
    [InlineData(BankFormat.Kb, true, "Číslo účtu;123-4567890217/0100\nPočáteční zůstatek;15 000,00\n\n" +
        "\"Datum splatnosti\";\"Protiúčet a kód banky\";\"Název protiúčtu\";\"Částka\";\"VS\";\"Popis příkazce\"\n" +
        "\"02.09.2026\";\"\";\"\";\"-389,00\";\"\";\"BILLA\"\n" +
        "\"10.09.2026\";\"123456789/0100\";\"ODBĚRATEL s.r.o.\";\"1 234,50\";\"2026001\";\"za FV\"\n")]
    [InlineData(BankFormat.Csob, true, "Číslo účtu;123456789/0300\n\n" +
        "číslo účtu;datum zaúčtování;částka;měna;zůstatek;číslo účtu protiúčtu;kód banky protiúčtu;název účtu protiúčtu;variabilní symbol;poznámka\n" +
        "123456789;03.09.2026;-156,00;CZK;9844,00;;;;;PENNY\n" +
        "123456789;10.09.2026;1234,50;CZK;11078,50;123456789;0100;ODBĚRATEL s.r.o.;2026001;za FV\n")]
    [InlineData(BankFormat.Cs, true, "\"Datum zaúčtování\",\"Částka\",\"Název protistrany\",\"Číslo účtu protistrany\",\"Variabilní symbol\",\"Zpráva pro příjemce\"\n" +
        "\"14.09.2026\",\"-1 180,00\",\"KAUFLAND\",\"\",\"\",\"\"\n" +
        "\"10.09.2026\",\"1 234,50\",\"ODBĚRATEL s.r.o.\",\"123456789/0100\",\"2026001\",\"za FV\"\n")]
    [InlineData(BankFormat.Raiffeisen, false, "\"Datum provedení\";\"Datum zaúčtování\";\"Číslo účtu\";\"Číslo protiúčtu\";\"Název protiúčtu\";\"Zpráva\";\"VS\";\"Zaúčtovaná částka\"\n" +
        "\"04.09.2026\";\"05.09.2026\";\"1234567890\";\"\";\"\";\"\";\"\";\"-642,50\"\n" +
        "\"10.09.2026\";\"11.09.2026\";\"1234567890\";\"123456789/0100\";\"ODBĚRATEL s.r.o.\";\"za FV\";\"2026001\";\"1 234,50\"\n")]
    [InlineData(BankFormat.MBank, true, "mBank S.A.\n#Pro období:;01.09.2026;22.09.2026;\n\n" +
        "#Datum uskutečnění transakce;#Datum zaúčtování transakce;#Popis transakce;#Zpráva pro příjemce;#Plátce/Příjemce;#Číslo účtu plátce/příjemce;#VS;#Částka transakce;\n" +
        "06-09-2026;07-09-2026;PLATBA KARTOU;;ROSSMANN;;;-231,90;\n" +
        "10-09-2026;10-09-2026;PŘÍCHOZÍ PLATBA;za FV;ODBĚRATEL s.r.o.;123456789/0100;2026001;1 234,50;\n\n#Konečný zůstatek:;6 339,10 CZK;\n")]
    public async Task Vypis_kazde_banky_se_rozebere(BankFormat format, bool cp1250, string obsah)
    {
        using var app = new TestApp();

        // Each format has its own intro lines, separator, quoting and column names, and one uses
        // dashed dates and '#'-prefixed headers; after parsing, each must give the outgoing line
        // first with a negative amount and then the same incoming payment.
        var t = await app.Get<IBankImportService>().ParseCsvAsync(Soubor(obsah, cp1250), format);

        Assert.Equal(2, t.Count);
        Assert.True(t[0].Castka < 0);
        Assert.Equal((new DateTime(2026, 9, 10), 1234.50m, "2026001", "ODBĚRATEL s.r.o.", "123456789/0100", "za FV"),
            (t[1].Datum, t[1].Castka, t[1].VariabilniSymbol, t[1].Odesilatel, t[1].Protiucet, t[1].Poznamka));
        // RawLine keeps the source text, here shown by the VS it contains.
        Assert.Contains("2026001", t[1].RawLine);
    }

    [Fact]
    public async Task Soubor_jine_banky_se_odmitne()
    {
        using var app = new TestApp();
        // Columns that don't fit the chosen format cause a FormatException instead of an empty
        // result.
        await Assert.ThrowsAsync<FormatException>(() => app.Get<IBankImportService>()
            .ParseCsvAsync(Soubor("Datum;Objem\n10.09.2026;100,00\n"), BankFormat.Kb));
    }

    [Fact]
    public async Task Parovani_bere_jen_nezaplacene_faktury_firmy_podle_vs_a_zbyvajici_castky()
    {
        using var app = new TestApp();
        var firma = Sestava.Firma(app);
        var jina = Sestava.Firma(app, "87654321");
        var castecna = Sestava.Vydana(app, firma, "FV10", 1000m, vs: "10");
        // After 400 paid, 600 remains on FV10; only this remaining amount can match.
        await app.Get<IPaymentService>().RecordIssuedPaymentAsync(castecna.Id, 400m, DateTime.Today);
        var bezVs = Sestava.Vydana(app, firma, "FV777", 200m);
        Sestava.Vydana(app, firma, "FV11", 300m, vs: "11", stav: StavFaktury.Zaplaceno);
        Sestava.Vydana(app, jina, "FV12", 300m, vs: "12");
        BankTransaction T(decimal castka, string? vs) => new() { Datum = DateTime.Today, Castka = castka, VariabilniSymbol = vs };
        var svc = app.Get<IBankImportService>();

        // Expected: FV10 matches once, FV777 has no VS and matches "0000000777" through the digits
        // of its number, a second 600 for FV10 is refused as already matched, and outgoing or
        // VS-less lines are refused. A paid invoice and another company's invoice are not found,
        // and 150 is refused because 200 remains.
        var r = await svc.MatchTransactionsAsync(new()
        {
            T(600m, "10"), T(200m, "0000000777"), T(600m, "10"), T(-600m, "10"), T(600m, null),
            T(300m, "11"), T(300m, "12"), T(150m, "777")
        }, firma);

        Assert.Equal(castecna.Id, r[0].SpojenaFaktura?.Id);
        Assert.Equal(bezVs.Id, r[1].SpojenaFaktura?.Id);
        Assert.True(r[0].Potvrzeno && r[1].Potvrzeno);
        Assert.All(r.Skip(2), m => Assert.False(m.JeSpojeno || m.Potvrzeno));
        Assert.Contains("už spárována", r[2].DuvodNespojeni);
        Assert.Equal("Odchozí platba", r[3].DuvodNespojeni);
        Assert.Equal("Chybí variabilní symbol", r[4].DuvodNespojeni);
        Assert.Contains("nenalezena", r[5].DuvodNespojeni);
        Assert.Contains("nenalezena", r[6].DuvodNespojeni);
        Assert.Contains("zbývá zaplatit 200", r[7].DuvodNespojeni);

        // Only confirmed matches are written, so unticking this one leaves FV777 unpaid and the
        // count is 1.
        r[1].Potvrzeno = false;
        Assert.Equal(1, await svc.ConfirmMatchesAsync(r));
        using var db = app.NewDb();
        // 400 plus 600 covers the 1000, so FV10 is now fully paid.
        Assert.Equal(StavFaktury.Zaplaceno, db.FakturyVydane.Find(castecna.Id)!.Stav);
        Assert.Equal(StavFaktury.Nezaplaceno, db.FakturyVydane.Find(bezVs.Id)!.Stav);
    }
}
