/*
 * Tests the EET sale-reporting chain from certificate loading to the client: signing the SOAP
 * message, validating sale fields, deriving rule values, scheduling the send queue and parsing
 * server replies. A self-signed RSA certificate is generated once, saved as a .p12 file under
 * TestData.Dir and loaded back through EetCertifikat.Nacist. That shared Cert signs every message
 * and verifies every signature. Trzba supplies one valid sale that each test changes with a `with`
 * expression, so a case differs from the baseline only in the fields it sets. PodpisSedi checks
 * signatures apart from the production signer, and Brana records what the client sends.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GalmeRel.Core.Eet;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;

namespace GalmeRel.Tests.CoreTests;

/// <summary>EET: certificate, signed message, validation, rules, queue, server reply, client.</summary>
public class EetTests
{
    /// <summary>
    /// Password used both when exporting each generated certificate to PKCS#12 and when loading it
    /// back; the wrong-password case passes a different value to make loading fail.
    /// </summary>
    private const string Heslo = "tajné heslo";
    /// <summary>
    /// Declared before Cert because static field initializers run in textual order; Cert reads this
    /// path while being initialized.
    /// </summary>
    private static readonly string P12 = UlozP12(RsaCert());
    private static readonly X509Certificate2 Cert = EetCertifikat.Nacist(P12, Heslo);

    /// <summary>
    /// The subject CN carries the same EIČ as the baseline sale, so EetCertifikat.Eic can be
    /// compared with it; extra extensions let a test make the certificate large. Validity starts a
    /// day back, so the certificate is already valid whenever the tests run.
    /// </summary>
    private static X509Certificate2 RsaCert(params X509Extension[] rozsireni)
    {
        var r = new CertificateRequest("CN=CZ1212121218, O=Test", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        foreach (var e in rozsireni) r.CertificateExtensions.Add(e);
        return r.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    /// <summary>
    /// Exports the certificate together with its private key, protected by Heslo, and writes it to
    /// a new file.
    /// </summary>
    private static string UlozP12(X509Certificate2 c) => Uloz(c.Export(X509ContentType.Pkcs12, Heslo));

    private static string Uloz(byte[] obsah)
    {
        // The "N" format gives 32 hex digits with no hyphens, so every call writes its own file
        // and tests never overwrite one another.
        var cesta = Path.Combine(TestData.Dir, Guid.NewGuid().ToString("N") + ".p12");
        File.WriteAllBytes(cesta, obsah);
        return cesta;
    }

    /// <summary>
    /// Fixed send time with a +01:00 offset, so the dates formatted into the message are
    /// predictable; the sale times in the tests are derived from it.
    /// </summary>
    private static readonly DateTimeOffset Odeslano = new(2025, 1, 15, 10, 0, 0, TimeSpan.FromHours(1));

    /// <summary>
    /// Baseline valid sale. Its sale time, one minute before sending, stays inside every
    /// time-window rule checked in Pripady.
    /// </summary>
    private static EetTrzba Trzba() => new()
    {
        UuidZpravy = "b3a09b52-7c87-4014-a496-4c7a53cf9125",
        DatOdesl = Odeslano,
        EicPopl = "CZ1212121218", IdJednotky = "273", IdPokl = "Pokl/1", PoradCis = "FV101/7",
        DatTrzby = Odeslano.AddMinutes(-1), CelkTrzba = 1234.5m,
    };

    /// <summary>SignedXml that finds the wsu:Id the message references.</summary>
    private sealed class WsuOvereni(XmlDocument d) : SignedXml(d)
    {
        /// <summary>
        /// The base lookup misses the wsu:Id attribute because it sits in the WS-Security utility
        /// namespace, so the fallback XPath matches any attribute whose local name is Id.
        /// </summary>
        public override XmlElement? GetIdElement(XmlDocument? doc, string id) =>
            base.GetIdElement(doc, id) ?? doc?.SelectSingleNode($"//*[@*[local-name()='Id']='{id}']") as XmlElement;
    }

    /// <summary>
    /// PreserveWhitespace keeps the document byte-for-byte as signed, so canonicalization
    /// reproduces the signed digest. The first ds:Signature is loaded, its first reference URI is
    /// returned through odkaz, and the signature is checked against Cert's public key.
    /// </summary>
    private static bool PodpisSedi(string xml, out string? odkaz)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);
        var podpis = new WsuOvereni(doc);
        podpis.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
        odkaz = ((Reference)podpis.SignedInfo!.References[0]!).Uri;
        return podpis.CheckSignature(Cert.GetRSAPublicKey()!);
    }

    [Fact]
    public void Zprava_sestavena_a_podepsana_certifikatem()
    {
        // The EIČ is read from the certificate subject set in RsaCert.
        Assert.Equal("CZ1212121218", EetCertifikat.Eic(Cert));
        // UrcenoCerpZuct is set so the test can see that an optional amount shows up as an
        // attribute with two decimals.
        var xml = EetZprava.Sestavit(Trzba() with { UrcenoCerpZuct = 100m }, Cert);

        // The declaration is followed directly by the envelope, with no whitespace between them.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope", xml);
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("v4", EetZprava.NsEet);
        // Joins an element's attributes in document order as name=value, so one string comparison
        // checks the values, their formatting and the attribute order together.
        string A(string prvek) => string.Join(" ", ((XmlElement)doc.SelectSingleNode("//v4:" + prvek, ns)!).Attributes.Cast<XmlAttribute>().Select(a => a.Name + "=" + a.Value));
        // The exact string also shows that optional fields left unset produce no attribute; dates
        // carry the Prague offset and amounts two decimals, so 1234.5 becomes 1234.50.
        Assert.Equal("eic_popl=CZ1212121218 id_jednotky=273 id_pokl=Pokl/1 porad_cis=FV101/7 dat_trzby=2025-01-15T09:59:00+01:00 celk_trzba=1234.50 urceno_cerp_zuct=100.00", A("Data"));
        // prvni_zaslani=true and overeni=false come from the baseline leaving those fields at
        // their defaults.
        Assert.Equal("uuid_zpravy=b3a09b52-7c87-4014-a496-4c7a53cf9125 dat_odesl=2025-01-15T10:00:00+01:00 prvni_zaslani=true overeni=false", A("Hlavicka"));
        // The security token holds the certificate's DER bytes in base64, so the receiver can
        // verify the signature with the public key.
        Assert.Equal(Convert.ToBase64String(Cert.RawData), doc.GetElementsByTagName("BinarySecurityToken", EetZprava.NsWsse)[0]!.InnerText);

        // The signature covers Body and verifies with the certificate's public key; a changed amount breaks it.
        Assert.True(PodpisSedi(xml, out var odkaz));
        // The reference URI is the Body's wsu:Id with a leading '#'.
        Assert.Equal("#" + doc.GetElementsByTagName("Body", EetZprava.NsSoap)[0]!.Attributes!["wsu:Id"]!.Value, odkaz);
        // Changing the amount text inside the signed Body changes its digest, so the check must
        // fail.
        Assert.False(PodpisSedi(xml.Replace("celk_trzba=\"1234.50\"", "celk_trzba=\"1.00\""), out _));
    }

    [Fact]
    public void Zprava_neplatna_nebo_prilis_velka_se_nesestavi()
    {
        // Two empty required fields give two errors, so validation collects every error rather
        // than stopping at the first.
        var ex = Assert.Throws<EetValidaceException>(() => EetZprava.Sestavit(Trzba() with { EicPopl = "", IdPokl = "" }, Cert));
        Assert.Equal(2, ex.Chyby.Count);

        // A certificate bloated by a 9 kB extension pushes the signed message over 12 kB.
        var velky = EetCertifikat.Nacist(UlozP12(RsaCert(new X509Extension("1.2.3.4.5", new byte[9000], false))), Heslo);
        ex = Assert.Throws<EetValidaceException>(() => EetZprava.Sestavit(Trzba(), velky));
        // The size problem is reported as the first error.
        Assert.StartsWith("Zpráva má ", ex.Chyby[0]);
    }

    [Theory]
    [InlineData("chybí")]
    [InlineData("špatné heslo")]
    [InlineData("bez klíče")]
    [InlineData("ecdsa")]
    public void Certifikat_nejde_nacist(string pripad)
    {
        // Each case produces a different failure: a path that does not exist, a certificate
        // reloaded from its raw bytes and therefore without a private key, an ECDSA certificate,
        // or the valid file opened with a wrong password.
        var cesta = pripad switch
        {
            "chybí" => Path.Combine(TestData.Dir, "neni.p12"),
            "bez klíče" => UlozP12(X509CertificateLoader.LoadCertificate(Cert.RawData)),
            "ecdsa" => UlozP12(new CertificateRequest("CN=CZ1", ECDsa.Create(), HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1))),
            _ => P12,
        };
        // Only a missing file is expected as FileNotFoundException; every other problem must come
        // out as InvalidOperationException. Record.Exception returns the exception, and IsType
        // then demands that exact type, not a subclass.
        Assert.IsType(pripad == "chybí" ? typeof(FileNotFoundException) : typeof(InvalidOperationException), Record.Exception(() => EetCertifikat.Nacist(cesta, pripad == "špatné heslo" ? "jiné" : Heslo)));
    }

    /// <summary>
    /// InlineData cannot hold decimal, so the doubles are cast; 1.005 has three decimal places and
    /// -100000000 lies outside the range the validator also rejects. ThrowsAny accepts
    /// ArgumentException or any subclass.
    /// </summary>
    [Theory]
    [InlineData(1.005)]
    [InlineData(-100000000.0)]
    public void Castka_ve_zprave_chybna(double castka) =>
        Assert.ThrowsAny<ArgumentException>(() => EetFormat.Castka((decimal)castka));

    [Fact]
    public void Datum_v_prazskem_case()
    {
        // A UTC instant in summer is shown at Prague's +02:00 offset, so 08:00Z becomes
        // 10:00+02:00.
        Assert.Equal("2025-07-01T10:00:00+02:00", EetFormat.Datum(new DateTimeOffset(2025, 7, 1, 8, 0, 0, TimeSpan.Zero)));
        // A Prague wall time, whatever its Kind, gets the Prague offset.
        Assert.Equal("2025-01-15T10:00:00+01:00", EetFormat.Datum(EetFormat.ZPrazskehoCasu(new DateTime(2025, 1, 15, 10, 0, 0, DateTimeKind.Utc))));
    }

    /// <summary>A change to a valid sale, the error and the warning it gives.</summary>
    private static readonly (Func<EetTrzba, EetTrzba> Zmena, string? Chyba, string? Varovani)[] Pripady =
    [
        (t => t, null, null),
        (t => t with { UuidZpravy = "0190a5e2-7c87-7014-a496-4c7a53cf9125" }, "UUID zprávy", null),
        (t => t with { EicPopl = "CZ1234567" }, "EIČ poplatníka", null),
        (t => t with { EicPoverujiciho = "SK12345678" }, "EIČ pověřujícího poplatníka musí", null),
        (t => t with { IdJednotky = "01" }, "ID evidenční jednotky musí", null),
        (t => t with { IdPokl = "Pokladna č.1" }, "Označení pokladního", null),
        (t => t with { PoradCis = "" }, "Pořadové číslo", null),
        (t => t with { CelkTrzba = 1.005m }, "Celková částka tržby smí", null),
        (t => t with { CerpZuct = -100_000_000m, UrcenoCerpZuct = 99_999_999.99m }, "Částka čerpání musí", null),
        (t => t with { DatTrzby = default }, "Chybí datum a čas tržby", null),
        (t => t with { DatOdesl = default, DatTrzby = Odeslano.AddHours(5) }, "Chybí datum a čas odeslání", null),
        (t => t with { EicPoverujiciho = t.EicPopl }, null, "EIČ pověřujícího se shoduje"),
        (t => t with { IdJednotky = "5" }, null, "ID evidenční jednotky nemá tvar"),
        (t => t with { DatTrzby = Odeslano.AddHours(2.5) }, null, "Datum a čas tržby je víc než 2 hodiny"),
        (t => t with { DatTrzby = Odeslano.AddHours(2) }, null, null),
        (t => t with { DatTrzby = Odeslano.AddYears(-2).AddMinutes(-1) }, null, "Datum a čas tržby je starší"),
    ];

    /// <summary>
    /// Only indexes are passed as theory data, because the delegates in Pripady cannot be
    /// serialized as case data; each index runs as its own case. In Pripady the unchanged baseline
    /// must be fully valid, and a sale exactly 2 hours after sending gives no warning while 2.5
    /// hours does.
    /// </summary>
    public static TheoryData<int> CislaPripadu => new(Enumerable.Range(0, Pripady.Length));

    [Theory, MemberData(nameof(CislaPripadu))]
    public void Kontrola_trzby(int pripad)
    {
        // Each change is expected to break exactly one rule, so the counts must be zero or one.
        var (zmena, chyba, varovani) = Pripady[pripad];
        var v = EetValidator.Zkontrolovat(zmena(Trzba()));
        // A sale is valid exactly when there is no error; warnings never make it invalid.
        Assert.Equal((chyba is null, chyba is null ? 0 : 1, varovani is null ? 0 : 1), (v.JePlatna, v.Chyby.Count, v.Varovani.Count));
        // StartsWith pins only the opening of the message, so the rest of the text may carry
        // details.
        if (chyba != null) Assert.StartsWith(chyba, v.Chyby[0]);
        if (varovani != null) Assert.StartsWith(varovani, v.Varovani[0]);
    }

    [Theory]
    [InlineData("Hotově", true, true)]
    [InlineData("Převodem", true, false)]
    [InlineData("Hotově", false, false)]
    public void Podleha_eet(string? zpusob, bool zapnuto, bool podleha) => Assert.Equal(podleha, EetPravidla.PodlehaEet(zpusob, zapnuto));

    [Theory]
    [InlineData("FV2025/0012", 42, "FV2025/0012/42")]
    [InlineData("FV č.5 (oprava)", 7, "FV -.5 -oprava-/7")]
    [InlineData("FAKTURA-2024-0000000001234", 1234567890, "-0000000001234/1234567890")]
    [InlineData(null, 42, "P/42")]
    public void Poradove_cislo(string? cislo, int platba, string poradove)
    {
        // The results show the rule: invoice number, '/', payment number; characters such as 'č',
        // '(' and ')' become '-'; a long invoice number keeps only its end, so
        // "-0000000001234/1234567890" is 25 characters; a null number becomes "P".
        Assert.Equal(poradove, EetPravidla.PoradoveCislo(cislo, platba));
        // Every generated number must also pass the validator's own format check.
        Assert.True(EetValidator.JePlatnePoradoveCislo(poradove));
    }

    [Theory]
    [InlineData(" cz 1212 1212 18 ", "CZ1212121218")]
    [InlineData("CZ1234567", null)]
    [InlineData(" ", null)]
    public void Eic_z_dic(string? dic, string? eic) => Assert.Equal(eic, EetPravidla.EicZDic(dic));

    [Theory]
    [InlineData(0, 1)]
    [InlineData(6, 60)]
    public void Odstup_dalsiho_pokusu(int pokusy, int minut) => Assert.Equal(TimeSpan.FromMinutes(minut), EetFronta.OdstupPoPokusech(pokusy));

    [Theory]
    [InlineData(EetStav.Ceka, null, 1, true, false)]
    [InlineData(EetStav.Nedoruceno, 0, 1, true, false)]
    [InlineData(EetStav.Nedoruceno, 1, 1, false, false)]
    [InlineData(EetStav.Ceka, -1, 49, true, true)]
    [InlineData(EetStav.Ceka, null, 47, true, false)]
    [InlineData(EetStav.Evidovano, null, 49, false, false)]
    public void Fronta_co_odeslat_a_co_je_po_lhute(EetStav stav, int? dalsiZaMinut, int hodinOdTrzby, bool odeslat, bool poLhute)
    {
        // Fixed UTC "now", so every time in the case is an exact offset from it.
        var nyni = new DateTime(2025, 1, 15, 9, 0, 0, DateTimeKind.Utc);
        // A retry time of 0 minutes means "due now", which counts as sendable; a positive value
        // holds the record back.
        var z = new EetTrzbaZaznam { Stav = stav, DalsiPokusUtc = nyni.AddMinutes(dalsiZaMinut ?? 0), DatTrzby = nyni.AddHours(-hodinOdTrzby) };
        // Null in the case data means no retry time at all, not "now", so the field is cleared
        // after being set.
        if (dalsiZaMinut is null) z.DalsiPokusUtc = null;
        // A waiting record is past the deadline at 49 hours since the sale but not at 47; an
        // evidovano record is neither sent nor treated as past the deadline.
        Assert.Equal((odeslat, poLhute), (EetFronta.MaSeOdeslat(z, nyni), EetFronta.JePoLhute(z, nyni)));
    }

    [Fact]
    public void Fronta_sestavi_zpravu_a_oznaci_chybne_udaje()
    {
        var z = new EetTrzbaZaznam
        {
            EicPopl = "CZ1212121218", IdJednotky = "273", IdPokl = "Pokl/1", PoradCis = "FV101/7",
            DatTrzby = Odeslano.AddMinutes(-1), CelkTrzba = 1234.5m, OverovaciMod = true,
        };
        // With Pokusy at 0 this is a first send. Record equality with the baseline, apart from the
        // new UUID and Overeni taken from OverovaciMod, shows that every other field is copied one
        // to one.
        var prvni = EetFronta.SestavitZpravu(z, Odeslano);
        Assert.Equal(Trzba() with { UuidZpravy = prvni.UuidZpravy, Overeni = true }, prvni);
        z.Pokusy = 1;
        // After an attempt, the next build is marked as a repeat, carries the new send time and
        // gets a fresh UUID.
        var dalsi = EetFronta.SestavitZpravu(z, Odeslano.AddMinutes(1));
        Assert.Equal((false, Odeslano.AddMinutes(1)), (dalsi.PrvniZaslani, dalsi.DatOdesl));
        Assert.NotEqual(prvni.UuidZpravy, dalsi.UuidZpravy);

        // Sets up a pending retry with a temporary error code, so the test can see
        // OznacitChybneUdaje clear both.
        z.Stav = EetStav.Nedoruceno; z.DalsiPokusUtc = DateTime.UtcNow; z.KodChyby = -1;
        EetFronta.OznacitChybneUdaje(z, ["A.", "B."]);
        // The record becomes rejected and its retry time and code are cleared; the error texts are
        // joined with a space, and Pokusy stays at 1.
        Assert.Equal((EetStav.Odmitnuto, (DateTime?)null, (int?)null, "A. B.", 1), (z.Stav, z.DalsiPokusUtc, z.KodChyby, z.TextChyby, z.Pokusy));
    }

    [Theory]
    [InlineData(EetVysledekTyp.Potvrzeno, EetStav.Evidovano, null, null)]
    [InlineData(EetVysledekTyp.OverovaciModOk, EetStav.Overeno, null, 0)]
    [InlineData(EetVysledekTyp.Odmitnuto, EetStav.Odmitnuto, null, 4)]
    [InlineData(EetVysledekTyp.Nedoruceno, EetStav.Nedoruceno, 5, 4)]
    public void Fronta_zpracuje_vysledek(EetVysledekTyp typ, EetStav stav, int? dalsiZaMinut, int? kod)
    {
        var nyni = new DateTime(2025, 1, 15, 9, 0, 0, DateTimeKind.Utc);
        // Starts after two attempts, with an old code and text, so the test can see which values
        // Zpracovat replaces.
        var z = new EetTrzbaZaznam { Pokusy = 2, Stav = EetStav.Nedoruceno, DalsiPokusUtc = nyni, KodChyby = 8, TextChyby = "stará" };
        var zprava = EetFronta.SestavitZpravu(z, nyni);
        var odpoved = new EetOdpoved { Pok = "pok-1", KodChyby = 4, Varovani = [new EetVarovani(5, null)] };
        // Every result type gets the same reply, carrying POK pok-1, error code 4 and warning code
        // 5 with no text.
        EetFronta.Zpracovat(z, zprava, new EetVysledek(typ, "popis", odpoved, "gt-1"), nyni);

        // Every outcome raises Pokusy from 2 to 3 and stores the sent message's UUID, the
        // transaction id and the attempt time.
        Assert.Equal((stav, 3, zprava.UuidZpravy, "gt-1", nyni), (z.Stav, z.Pokusy, z.UuidZpravy, z.GlobalTransactionId, z.PosledniPokusUtc));
        // Only an undelivered result schedules a retry; after the third attempt it comes 5 minutes
        // later.
        Assert.Equal(dalsiZaMinut is null ? null : nyni.AddMinutes(dalsiZaMinut.Value), z.DalsiPokusUtc);
        // A confirmation clears code and text; verification mode stores code 0; the other results
        // take the reply's code 4 and the result's text.
        Assert.Equal((kod, typ == EetVysledekTyp.Potvrzeno ? null : "popis"), (z.KodChyby, z.TextChyby));
        Assert.Equal(typ == EetVysledekTyp.Potvrzeno ? "pok-1" : null, z.Pok);
        Assert.Equal(typ is EetVysledekTyp.Potvrzeno or EetVysledekTyp.OverovaciModOk ? nyni : null, z.OdeslanoUtc);
        // Warning code 5 without text is turned into its Czech message.
        Assert.Equal("Datum a čas tržby je výrazně v minulosti.", z.Varovani);
        // Only the undelivered state keeps the record in the queue.
        Assert.Equal(stav == EetStav.Nedoruceno, EetFronta.JeVeFronte(z.Stav));

        // The next attempt without a reply clears the warnings.
        EetFronta.Zpracovat(z, zprava, new EetVysledek(EetVysledekTyp.Nedoruceno, "timeout"), nyni);
        // The fourth attempt waits 10 minutes, and a result with no reply clears the warnings and
        // the code.
        Assert.Equal((4, nyni.AddMinutes(10), (string?)null, (int?)null), (z.Pokusy, z.DalsiPokusUtc, z.Varovani, z.KodChyby));
    }

    /// <summary>
    /// Minimal SOAP reply around the given content; the header has both a received time and a
    /// rejection time, so the tests can see which one the parser takes for each reply type.
    /// </summary>
    private static string Odpoved(string obsah) =>
        "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
        "<eet:Odpoved xmlns:eet=\"http://fs.gov.cz/eet/schema/v4\"><eet:Hlavicka uuid_zpravy=\"u-1\" " +
        $"dat_prij=\"2025-01-15T10:00:01+01:00\" dat_odmit=\"2025-01-15T10:00:02+01:00\"/>{obsah}</eet:Odpoved></soap:Body></soap:Envelope>";

    [Fact]
    public void Odpoved_s_potvrzenim_a_varovanim()
    {
        // The warning text has doubled spaces and a line break, and the second warning has a
        // non-numeric code and no text.
        var o = EetOdpovedParser.Rozebrat(Odpoved(
            "<eet:Potvrzeni pok=\"a1-ff\" test=\"true\"/><eet:Varovani kod_varov=\"5\">Datum  a\n čas </eet:Varovani><eet:Varovani kod_varov=\"x\"/>"));
        Assert.Equal((EetTypOdpovedi.Potvrzeni, "u-1", "2025-01-15T10:00:01+01:00", "a1-ff", true, (int?)null),
            (o.Typ, o.UuidZpravy, o.DatumServeru, o.Pok, o.Test, o.KodChyby));
        // Whitespace runs become one space and the text is trimmed; a non-numeric code becomes 0
        // and missing text an empty string.
        Assert.Equal([new EetVarovani(5, "Datum a čas"), new EetVarovani(0, "")], o.Varovani);
        // test="true" marks a non-production acceptance whose POK is not valid.
        Assert.Equal("Přijato v neprodukčním prostředí, POK a1-ff (není platný).", o.PopisCesky);
    }

    [Theory]
    [InlineData("0", "true", EetTypOdpovedi.OverovaciModOk, false, "Spojení funguje")]
    [InlineData("-1", "1", EetTypOdpovedi.Chyba, true, "Dočasná technická chyba")]
    [InlineData("4", "false", EetTypOdpovedi.Chyba, false, "Neplatný podpis zprávy")]
    [InlineData("99", null, EetTypOdpovedi.Chyba, false, "Neznámá chyba 99: Text chyby")]
    public void Odpoved_s_chybou(string kod, string? test, EetTypOdpovedi typ, bool docasna, string popis)
    {
        // Without a test value the attribute is left out entirely, so its absence can be checked.
        var testAtr = test is null ? "" : $" test=\"{test}\"";
        var o = EetOdpovedParser.Rozebrat(Odpoved($"<eet:Chyba kod=\"{kod}\"{testAtr}> Text \n chyby </eet:Chyba>"));
        // Both "true" and "1" count as test; only code -1 is temporary; an error reply takes the
        // rejection time as the server date.
        Assert.Equal((typ, docasna, int.Parse(kod), "Text chyby", test is "true" or "1", "2025-01-15T10:00:02+01:00"),
            (o.Typ, o.JeDocasnaChyba, o.KodChyby!.Value, o.TextChyby, o.Test, o.DatumServeru));
        Assert.StartsWith(popis, o.PopisCesky);
    }

    [Theory]
    [InlineData("<html>", "není platné XML")]
    [InlineData("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault><faultstring> Zlé </faultstring></s:Fault></s:Body></s:Envelope>", "SOAP Fault: Zlé")]
    [InlineData("<a/>", "neobsahuje element Odpoved")]
    [InlineData("<eet:Potvrzeni pok=\" \"/>", "neobsahuje POK")]
    [InlineData("<eet:Chyba kod=\" 5\"/>", "nemá číselný kód")]
    [InlineData("", "neobsahuje Potvrzeni ani Chyba")]
    public void Odpoved_necitelna(string obsah, string zprava)
    {
        // Bare documents are passed unchanged; eet: fragments and empty content are wrapped in a
        // valid envelope, so only the intended part is missing. The cases show that a whitespace
        // POK counts as missing and a code with a leading space is not numeric.
        var xml = obsah.StartsWith("<eet:") || obsah == "" ? Odpoved(obsah) : obsah;
        Assert.Contains(zprava, Assert.Throws<EetOdpovedException>(() => EetOdpovedParser.Rozebrat(xml)).Message);
    }

    /// <summary>The gateway stand-in: answers with the given body, or fails as the HTTP transport fails.</summary>
    private sealed class Brana(string? telo) : IEetTransport
    {
        /// <summary>
        /// Last URL and SOAP body received, so the test can check the endpoint and the signature.
        /// </summary>
        public Uri? Url;
        public string? Xml;

        public Task<EetHttpOdpoved> PoslatAsync(Uri url, string soapXml, CancellationToken ct)
        {
            (Url, Xml) = (url, soapXml);
            // Null body makes the call fail the way a timed-out connection does.
            if (telo is null) throw new EetSpojeniException("Server EET neodpověděl do 10 sekund.");
            // Status is 200 only for a SOAP body and 500 otherwise; every answered call carries
            // transaction id gt-1.
            return Task.FromResult(new EetHttpOdpoved(telo.StartsWith("<soap") ? 200 : 500, telo, "gt-1"));
        }
    }

    [Theory]
    [InlineData("<eet:Potvrzeni pok=\"pok-1\"/>", EetProstredi.Produkce, EetVysledekTyp.Potvrzeno, "Tržba zaevidována, POK pok-1.")]
    [InlineData("<eet:Chyba kod=\"0\"/>", EetProstredi.Playground, EetVysledekTyp.OverovaciModOk, "Spojení funguje")]
    [InlineData("<eet:Chyba kod=\"-1\"/>", EetProstredi.Playground, EetVysledekTyp.Nedoruceno, "Dočasná technická chyba")]
    [InlineData("<eet:Chyba kod=\"4\"/>", EetProstredi.Playground, EetVysledekTyp.Odmitnuto, "Neplatný podpis")]
    [InlineData("Bad gateway", EetProstredi.Playground, EetVysledekTyp.Nedoruceno, "HTTP 500: Odpověď serveru EET není platné XML.")]
    [InlineData(null, EetProstredi.Playground, EetVysledekTyp.Nedoruceno, "Server EET neodpověděl do 10 sekund.")]
    public async Task Klient_odesle_trzbu(string? odpoved, EetProstredi prostredi, EetVysledekTyp typ, string popis)
    {
        // eet: fragments are wrapped into a full reply; plain text and null go to Brana as they
        // are.
        var brana = new Brana(odpoved is null || !odpoved.StartsWith("<eet:") ? odpoved : Odpoved(odpoved));
        var v = await new EetKlient(brana).OdeslatAsync(Trzba(), Cert, prostredi);

        Assert.Equal(typ, v.Typ);
        Assert.StartsWith(popis, v.Popis);
        // A transaction id exists only when the transport answered; a connection failure gives
        // none.
        Assert.Equal(odpoved is null ? null : "gt-1", v.GlobalTransactionId);
        // The client must post to the endpoint of the chosen environment.
        Assert.Equal(ServerUrl.Resolve(prostredi == EetProstredi.Produkce ? EetEndpointy.Produkce : EetEndpointy.Playground), brana.Url!.ToString());
        // Even when the reply is an error, the message sent was correctly signed.
        Assert.True(PodpisSedi(brana.Xml!, out _));
    }
}
