/*
 * Tests for upgrading older database schemas and for the EET flow from a cash payment to a sent,
 * signed message. The schema test removes a table and columns from a fresh database and runs the
 * upgrader twice. It then checks that the affected services read and write those fields again. The
 * EET tests swap the gateway for TestEetTransport, which records outgoing messages and replays a
 * fixed SOAP reply, and they use a self-signed certificate written to a file. Payments queue
 * records, OdeslatCekajiciAsync processes them, and each record's state, error text and retry time
 * are checked.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GalmeRel.Core.Eet;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GalmeRel.Tests.Data;

public class SchemaEetTests
{
    [Fact]
    public async Task Starsi_databaze_dostane_chybejici_sloupce_a_tabulky()
    {
        using var app = new TestApp();
        using (var db = app.NewDb())
        {
            // Removes parts an older database would lack: a whole table and one column from each
            // of three tables.
            db.Database.ExecuteSqlRaw("DROP TABLE EetTrzby; ALTER TABLE FakturyVydane DROP COLUMN DuvodOpravy; " +
                "ALTER TABLE Nastaveni DROP COLUMN VychoziPocetZaznamu; ALTER TABLE FirmaInfo DROP COLUMN LogoData;");
            // The second call must add nothing and must not fail, so the upgrader has to be safe
            // to rerun on a current schema.
            SchemaUpgrader.Upgrade(db);
            SchemaUpgrader.Upgrade(db);
        }

        // The re-added column supplies 50 as the default record count.
        Assert.Equal(50, (await app.Get<ISettingsService>().GetSettingsAsync()).VychoziPocetZaznamu);
        var firma = await app.Get<ICompanyService>().CreateAsync(new FirmaInfo { Nazev = "Firma", LogoData = [1, 2] });
        var f = Sestava.Vydana(app, firma.Id, "FV1", 100m);
        f.DuvodOpravy = "oprava ceny";
        await app.Get<IInvoiceService>().UpdateIssuedInvoiceAsync(f);
        Assert.Equal("oprava ceny", (await app.Get<IInvoiceService>().GetIssuedInvoiceByIdAsync(f.Id))!.DuvodOpravy);
        Assert.Empty(await app.Get<IEetService>().GetZaznamyDokladuAsync(f.Id));
    }

    /// <summary>
    /// A SOAP envelope with an empty reply header; {0} receives the reply body each test supplies.
    /// </summary>
    private const string Obalka = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
        "<Odpoved xmlns=\"http://fs.gov.cz/eet/schema/v4\"><Hlavicka uuid_zpravy=\"u\"/>{0}</Odpoved></soap:Body></soap:Envelope>";

    /// <summary>
    /// Creates a self-signed RSA 2048 certificate for the company's test VAT id, valid from
    /// yesterday for a year, and saves it as a password-protected PFX under a unique name.
    /// </summary>
    private static string Certifikat(string heslo)
    {
        using var rsa = RSA.Create(2048);
        using var c = new CertificateRequest("CN=CZ12345678", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var cesta = Path.Combine(TestData.Dir, Guid.NewGuid().ToString("N") + ".p12");
        File.WriteAllBytes(cesta, c.Export(X509ContentType.Pfx, heslo));
        return cesta;
    }

    /// <summary>EET settings saved with the certificate password, EET on; the gateway answers with <paramref name="odpoved"/>.</summary>
    private static async Task<(TestApp, int, IEetService, TestEetTransport)> Eet(string odpoved)
    {
        // The transport is registered as a singleton, so the service and the test share one
        // instance and the test can read what was sent.
        var transport = new TestEetTransport(string.Format(Obalka, odpoved));
        var app = new TestApp(s => s.AddSingleton<IEetTransport>(transport));
        var firma = Sestava.Firma(app);
        var eet = app.Get<IEetService>();
        var n = await eet.GetNastaveniAsync(firma);
        // The EET id defaults to the company's VAT id, which Sestava.Firma builds as "CZ" plus its
        // ICO.
        Assert.Equal("CZ12345678", n.Eic);
        (n.Zapnuto, n.IdJednotky, n.IdPokl, n.CestaCertifikatu) = (true, "11", "POKL1", Certifikat("heslo123"));
        await eet.UlozitNastaveniAsync(n, "heslo123");
        // Saving again with no password keeps the stored one; the assertion below decrypts it to
        // prove it was not cleared.
        await eet.UlozitNastaveniAsync(n, null);
        Assert.Equal("heslo123", new GalmeRel.Stubs.PlainSecretProtector().Desifrovat((await eet.GetNastaveniAsync(firma)).HesloCertifikatuSifrovane!));
        // The app is returned undisposed; each caller disposes it with its own using.
        return (app, firma, eet, transport);
    }

    [Theory]
    [InlineData("<Potvrzeni pok=\"POK-1\" test=\"true\"/>", EetStav.Evidovano, "POK-1")]
    public async Task Hotovostni_platba_se_zaradi_odesle_a_zapise_stav(string odpoved, EetStav stav, string? pok)
    {
        var (app, firma, eet, transport) = await Eet(odpoved);
        using var _ = app;
        // A cash invoice, so a payment on it creates an EET record.
        var f = Sestava.Vydana(app, firma, "FV1", 121m, platba: "Hotově");
        await app.Get<IPaymentService>().RecordIssuedPaymentAsync(f.Id, 121m, DateTime.Today);
        var zaznam = Assert.Single(await eet.GetZaznamyDokladuAsync(f.Id));
        // The record waits to be sent; its sequence number is the invoice number plus the
        // payment's order, FV1/1.
        Assert.Equal((EetStav.Ceka, 121m, "FV1/1"), (zaznam.Stav, zaznam.CelkTrzba, zaznam.PoradCis));

        // One waiting record is processed.
        Assert.Equal(1, await eet.OdeslatCekajiciAsync());

        zaznam = Assert.Single(await eet.GetZaznamyDokladuAsync(f.Id));
        Assert.Equal((stav, pok, 1), (zaznam.Stav, zaznam.Pok, zaznam.Pokusy));
        // A retry time is set only when delivery failed.
        Assert.Equal(stav == EetStav.Nedoruceno, zaznam.DalsiPokusUtc != null);
        // The total is written with a dot and two decimals, and the message carries an XML
        // signature.
        Assert.Contains("celk_trzba=\"121.00\"", Assert.Single(transport.Odeslane));
        Assert.Contains("SignatureValue", transport.Odeslane[0]);
        Assert.Equal(stav, (await eet.GetStavyDokladuAsync([f.Id]))[f.Id]);
    }

    [Fact]
    public async Task Eet_jen_hotovost_storno_neodeslane_nejhorsi_stav_a_nezname_heslo()
    {
        var (app, firma, eet, transport) = await Eet("<Potvrzeni pok=\"POK-1\"/>");
        using var _ = app;
        var pay = app.Get<IPaymentService>();
        // A transfer payment creates no EET record.
        var prevodem = Sestava.Vydana(app, firma, "FV1", 100m, platba: "Převodem");
        await pay.RecordIssuedPaymentAsync(prevodem.Id, 100m, DateTime.Today);
        Assert.Empty(await eet.GetZaznamyDokladuAsync(prevodem.Id));

        using (var db = app.NewDb())
        {
            // Replaces the stored password with text that cannot be decrypted, so sending has to
            // fail before anything reaches the gateway.
            db.EetNastaveni.Single().HesloCertifikatuSifrovane = "heslo jiného uživatele";
            db.SaveChanges();
        }
        var f = Sestava.Vydana(app, firma, "FV2", 300m, platba: "kartou");
        // A card payment is queued just as cash is.
        await pay.RecordIssuedPaymentAsync(f.Id, 100m, DateTime.Today);
        // One record is processed, but it fails locally, so nothing is sent.
        Assert.Equal(1, await eet.OdeslatCekajiciAsync());
        var druha = await pay.RecordIssuedPaymentAsync(f.Id, 200m, DateTime.Today);

        var zaznamy = await eet.GetZaznamyDokladuAsync(f.Id);
        // The failed record stays undelivered with the decryption error, while the payment made
        // after the run waits.
        Assert.Equal(new[] { EetStav.Nedoruceno, EetStav.Ceka }, zaznamy.Select(z => z.Stav));
        Assert.Contains("rozšifrovat", zaznamy[0].TextChyby);
        Assert.Empty(transport.Odeslane);
        // A document's overall state is its worst record's state, so undelivered outranks waiting.
        Assert.Equal(EetStav.Nedoruceno, (await eet.GetStavyDokladuAsync([f.Id]))[f.Id]);

        // Deleting a payment marks its record cancelled instead of removing it, and cancelled
        // records drop out of the document's list.
        await pay.DeleteIssuedPaymentAsync(druha.Id);
        Assert.Single(await eet.GetZaznamyDokladuAsync(f.Id));
        using (var db = app.NewDb())
            Assert.Equal(EetStav.Zruseno, db.EetTrzby.Single(z => z.FakturaVydanaPlatbaId == druha.Id).Stav);
    }
}
