/*
 * Tests the payment and register helpers in memory: building SPAYD QR payment strings from an IBAN
 * or a domestic account, converting account numbers to IBAN, validating bank accounts and IČO,
 * parsing ARES company JSON, and copying its values onto company and address-book entities.
 * AresAlza is one full reply reused by several tests; the other JSON cases are partial, to show
 * how missing parts fall back or are left empty.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Helpers;
using GalmeRel.Core.Services;

namespace GalmeRel.Tests.CoreTests;

/// <summary>QR payment (SPAYD, IBAN), bank account check, ARES reply and IČO.</summary>
public class PlatbyAAresTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own SpaydService.
    /// </summary>
    private readonly SpaydService _spayd = new();

    [Fact]
    public void Spayd_retezec_platby()
    {
        // The IBAN loses its spaces and is uppercased, the amount gets two decimals, the symbols
        // and message are trimmed, and each '*' in the message becomes %2A because '*' separates
        // the SPAYD fields.
        Assert.Equal("SPD*1.0*ACC:CZ6508000000192000145399*AM:1234.50*CC:CZK*X-VS:2026001*X-KS:0308*MSG:Faktura %2A7%2A",
            _spayd.GenerateSpayd("cz65 0800 0000 1920 0014 5399", 1234.5m, " 2026001 ", "0308", " Faktura *7* "));
        // The account is converted to the IBAN when none is given.
        Assert.Equal("SPD*1.0*ACC:CZ6508000000192000145399*AM:10.00*CC:EUR",
            _spayd.GenerateSpaydFromAccount("19-2000145399", "800", null, 10m, null, null, null, "EUR"));
    }

    [Theory]
    // Invalid symbols are left out; the message is cut to 60 characters before escaping.
    [InlineData("12a", "12345678901", null, "*AM:1.00*CC:CZK")]
    [InlineData("1234567890", "", "**", "*AM:1.00*CC:CZK*X-VS:1234567890*MSG:%2A%2A")]
    public void Spayd_symboly_a_zprava(string vs, string ks, string? zprava, string konec) =>
        Assert.EndsWith(konec, _spayd.GenerateSpayd("CZ6508000000192000145399", 1m, vs, ks, zprava));

    /// <summary>
    /// 59 letters plus "*bbb" make 63 characters; cutting to 60 leaves 59 letters and '*', and
    /// escaping then makes that "%2A".
    /// </summary>
    [Fact]
    public void Spayd_zprava_nejvys_60_znaku() =>
        Assert.EndsWith("*MSG:" + new string('a', 59) + "%2A",
            _spayd.GenerateSpayd("CZ6508000000192000145399", 1m, null, null, new string('a', 59) + "*bbb"));

    /// <summary>
    /// A blank account or a zero amount gives null instead of a string.
    /// </summary>
    [Theory]
    [InlineData(" ", 10.0)]
    [InlineData("CZ6508000000192000145399", 0.0)]
    public void Spayd_bez_uctu_nebo_kladne_castky(string iban, double castka) =>
        Assert.Null(_spayd.GenerateSpayd(iban, (decimal)castka, null, null, null));

    [Theory]
    [InlineData("19-2000145399", "0800", "CZ6508000000192000145399")]
    [InlineData(" 2000145399 ", "800", "CZ7908000000002000145399")]
    [InlineData("123456-0000000019", "0100", "CZ7101001234560000000019")]
    [InlineData("19-2000145399", "08000", null)]
    [InlineData("1234567-19", "0800", null)]
    [InlineData("19*2000", "0800", null)]
    [InlineData(null, "0800", null)]
    public void Prevod_uctu_na_iban(string? ucet, string? banka, string? iban)
    {
        // The prefix is padded to 6 digits, the number to 10 and the bank code to 4 before the
        // check digits are computed; a 5-digit bank code, a 7-digit prefix, a non-digit or a null
        // account give null.
        Assert.Equal(iban, _spayd.ConvertToIban(ucet, banka));
        // When no IBAN can be made, the account-based SPAYD builder also returns null.
        if (iban == null) Assert.Null(_spayd.GenerateSpaydFromAccount(ucet, banka, null, 10m, null, null, null));
    }

    [Theory]
    [InlineData(" 19-2000145399 ", "0800", true, "19-2000145399/0800", null)]
    [InlineData("2000145399", "0100", true, "2000145399/0100", null)]
    [InlineData("-19", "0100", true, "19/0100", null)]
    [InlineData("", " ", true, "", null)]
    [InlineData("", "0800", false, "", "Pokud zadáváte kód banky")]
    [InlineData("19", "", false, "19", "Pokud zadáváte číslo účtu")]
    [InlineData("19", "800", false, "19", "Kód banky musí být")]
    [InlineData("1234567-19", "0800", false, "1234567-19", "Prefix účtu musí být")]
    [InlineData("12-19", "0800", false, "12-19", "Neplatný kontrolní součet prefixu")]
    [InlineData("1", "0800", false, "1", "Číslo účtu musí být 2 až 10")]
    [InlineData("19-20-19", "0800", false, "19-20-19", "Číslo účtu musí být 2 až 10")]
    [InlineData("2000145398", "0800", false, "2000145398", "Neplatný kontrolní součet čísla")]
    public void Kontrola_bankovniho_uctu(string? ucet, string? banka, bool platny, string normalizovany, string? chyba)
    {
        // The normalized text is returned even when invalid. An empty prefix is dropped, so "-19"
        // becomes "19/0100", and both parts empty count as valid.
        var (ok, norm, err) = BankAccountValidator.Validate(ucet, banka);
        Assert.Equal((platny, normalizovany), (ok, norm));
        // Giving only one of account and bank code is an error; the bank code must have 4 digits,
        // the prefix at most 6, the number 2 to 10; prefix and number each have their own
        // checksum; a second dash is rejected.
        if (chyba is null) Assert.Null(err); else Assert.StartsWith(chyba, err);
    }

    [Theory]
    [InlineData("25596641", true)]   // remainder 0: check digit 1
    [InlineData("27082440", true)]   // remainder 1: check digit 0
    [InlineData(" 19 ", true)]       // padded to 00000019
    [InlineData("25596642", false)]
    [InlineData("123456789", false)]
    [InlineData("2559664a", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void Kontrola_ico(string? ico, bool platne) => Assert.Equal(platne, AresParser.IsValidIco(ico));

    /// <summary>
    /// Postcode and house numbers are JSON numbers, and the first spisovaZnacka entry is empty, so
    /// the nested value must be found.
    /// </summary>
    private const string AresAlza = """
        {"ico":"27082440","obchodniJmeno":"Alza.cz a.s.","dic":"CZ27082440","pravniForma":"121",
         "sidlo":{"nazevObce":"Praha","psc":17000,"nazevUlice":"Jankovcova","cisloDomovni":1522,"cisloOrientacni":53,"cisloOrientacniPismeno":"a"},
         "seznamRegistraci":{"stavZdrojeDph":"AKTIVNI"},"datumVzniku":"2003-08-26",
         "dalsiUdaje":[{"spisovaZnacka":""},{"spisovaZnacka":[{"spisovaZnacka":"B 8573/MSPH"}]}]}
        """;

    [Fact]
    public void Odpoved_ares_na_firmu()
    {
        // Street is "name house/orientation+letter"; code 121 is given its legal-form name;
        // AKTIVNI makes a VAT payer; the reply's own IČO wins over the caller's.
        Assert.Equal(new AresCompanyInfo("27082440", "Alza.cz a.s.", "CZ27082440", "Jankovcova 1522/53a", "Praha", "17000",
                "121", "Akciová společnost", true, "AKTIVNI", new DateTime(2003, 8, 26), "B 8573/MSPH"),
            AresParser.Parse(AresAlza, "00000000"));
        // Spaces are removed and the result is padded with zeros to 8 digits.
        Assert.Equal("00012345", AresParser.Normalize(" 123 45 "));
    }

    [Theory]
    // No "ico": the caller's; no street: text address up to the first comma; not AKTIVNI: no payer.
    [InlineData("""{"obchodniJmeno":"Jan Novák","dic":" ","sidlo":{"textovaAdresa":"Dlouhá 5, 110 00 Praha 1","psc":"11000"},"seznamRegistraci":{"stavZdrojeDph":"NEAKTIVNI"}}""",
        "Jan Novák", null, "Dlouhá 5", "11000", false, "NEAKTIVNI")]
    [InlineData("""{"sidlo":{"nazevUlice":"Lhota","psc":""}}""", "", null, "Lhota", null, false, null)]
    [InlineData("""{"sidlo":{"nazevUlice":"Dlouhá","cisloDomovni":"12"},"dic":"CZ12345678","seznamRegistraci":{"stavZdrojeDph":"aktivni"}}""",
        "", "CZ12345678", "Dlouhá 12", null, true, "aktivni")]
    public void Odpoved_ares_nepovinne_casti(string json, string nazev, string? dic, string? ulice, string? psc, bool platce, string? dphRaw)
    {
        // None of these replies has "ico", so the caller's 12345678 is used; a blank DIČ and an
        // empty postcode become null, a missing name is empty, and lowercase "aktivni" still
        // counts as a payer.
        var a = AresParser.Parse(json, "12345678")!;
        Assert.Equal(("12345678", nazev, dic, ulice, psc, platce, dphRaw, (string?)null),
            (a.Ico, a.Nazev, a.Dic, a.Ulice, a.Psc, a.JePlatceDph, a.DphStavRaw, a.PravniFormaNazev));
    }

    /// <summary>
    /// Truncated JSON gives null, not an exception.
    /// </summary>
    [Fact]
    public void Odpoved_ares_neplatna() => Assert.Null(AresParser.Parse("{\"ico\":", "12345678"));

    [Fact]
    public void Udaje_z_ares_do_adresare_a_firmy()
    {
        var alza = AresParser.Parse(AresAlza, "")!;
        var firma = new FirmaInfo { SubjektTyp = SubjektTyp.Osvc, DphStatus = DphStatus.NePlatceDph };
        // Code 121 turns the self-employed type into As, and the active VAT state makes the
        // company a payer.
        AresAddressApplier.Apply(alza, firma);
        Assert.Equal(("27082440", "Alza.cz a.s.", "Jankovcova 1522/53a", "Praha", "17000", "CZ27082440", DphStatus.PlatceDph, SubjektTyp.As, "B 8573/MSPH"),
            (firma.Ico, firma.Nazev, firma.Ulice, firma.Mesto, firma.Psc, firma.Dic, firma.DphStatus, firma.SubjektTyp, firma.SpisovaZnacka));

        // Blank values keep what is there; a payer without DIČ gets CZ + IČO; a non-payer loses the DIČ.
        var platce = alza with { Nazev = " ", Ulice = null, Dic = null, PravniFormaKod = "999", SpisovaZnacka = null };
        var adresa = new Adresar { Nazev = "Alza", Adresa = "Stará 1", Dic = "CZ1" };
        AresAddressApplier.Apply(platce, adresa);
        AresAddressApplier.Apply(platce, firma);
        Assert.Equal(("Alza", "Stará 1", "CZ27082440"), (adresa.Nazev, adresa.Adresa, adresa.Dic));
        Assert.Equal((SubjektTyp.As, "B 8573/MSPH"), (firma.SubjektTyp, firma.SpisovaZnacka));

        // A non-payer clears the DIČ on both targets and sets the company to non-payer.
        var neplatce = alza with { JePlatceDph = false };
        AresAddressApplier.Apply(neplatce, adresa);
        AresAddressApplier.Apply(neplatce, firma);
        Assert.Equal((null, null, DphStatus.NePlatceDph), (adresa.Dic, firma.Dic, firma.DphStatus));
    }

    [Theory]
    [InlineData("102", SubjektTyp.Osvc)]
    [InlineData("325", SubjektTyp.PrispevkovaOrganizace)]
    [InlineData("706", SubjektTyp.Spolek)]
    public void Pravni_forma_z_ares(string kod, SubjektTyp? typ) => Assert.Equal(typ, AresAddressApplier.MapPravniForma(kod));
}
