/*
 * Drives view models and services end to end while their outside requests go to the StandIn
 * server, which the class receives through its primary constructor. Each test builds its own
 * TestApp and seeds rows through NewDb where needed. It then runs the commands a user would
 * trigger and compares the resulting properties or stored rows as tuples. Background work such as
 * the EET queue worker is started explicitly inside the test that needs it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GalmeRel.App.Services;
using GalmeRel.Core.Eet;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;
using static GalmeRel.Tests.Servers.StandIn;

namespace GalmeRel.Tests.Servers;

/// <summary>The program's outside calls, sent to the stand-in server through GALMEREL_SERVER_URL.</summary>
[Collection(nameof(Servery))]
public class ServersTests(StandIn server)
{
    /// <summary>
    /// Only 27182819 is expected to fill the company; 12345678 is expected to fail its check digit
    /// and 12345679 to be reported as not found. In both failures every field stays empty and
    /// DphStatus keeps the value a new FirmaInfo starts with.
    /// </summary>
    [Theory]
    [InlineData("27182819", "✓ Eulerova truhlárna s.r.o. — plátce DPH")]
    [InlineData("12345679", "IČO nenalezeno v ARES.")]
    [InlineData("12345678", "Neplatné IČO (špatný kontrolní součet).")]
    public async Task Ares_vyplni_firmu_podle_ica(string ico, string zprava)
    {
        using var app = new TestApp();
        var vm = app.Get<CompanyProfileViewModel>();
        // AddCommand supplies the EditingCompany that the lookup fills; the null-forgiving access
        // below depends on it running first.
        vm.AddCommand.Execute(null);
        vm.EditingCompany!.Ico = ico;
        await vm.NacistZAresCommand.ExecuteAsync(null);

        Assert.Equal(zprava, vm.AresStatusMessage);
        var f = vm.EditingCompany;
        Assert.Equal(ico == "27182819"
                ? ("Eulerova truhlárna s.r.o.", "CZ27182819", "Logaritmická 271/8a", "Brno", "60200", DphStatus.PlatceDph)
                : (null, null, null, null, null, new FirmaInfo().DphStatus),
            (f.Nazev, f.Dic, f.Ulice, f.Mesto, f.Psc, f.DphStatus));
    }

    /// <summary>
    /// Only the unannounced-currency case is listed: the expected rate is null and the error names
    /// the currency and the day.
    /// </summary>
    [Theory]
    [InlineData("GBP", null, "ČNB pro 5. 1. 2025 kurz měny GBP nevyhlašuje.")]
    public async Task Kurz_cnb_pro_den_dokladu(string mena, double? kurz, string? chyba)
    {
        using var app = new TestApp();
        var vm = app.Get<InvoiceEditorViewModel>();
        (vm.MenaKod, vm.DatumUzdp) = (mena, new DateTime(2025, 1, 5));
        await vm.LoadRateCommand.ExecuteAsync(null);
        Assert.Equal(((decimal?)kurz, chyba), (vm.Kurz, vm.ErrorMessage));
    }

    private const string Heslo = "heslo k pokladně";

    /// <summary>
    /// Builds a self-signed 2048-bit RSA certificate whose subject is fixed to one EIČ whichever
    /// IČO the test uses, then exports it with Heslo as a PFX file under TestData.Dir. NotBefore
    /// lies a day back so the certificate is already valid when used.
    /// </summary>
    private static string Certifikat()
    {
        using var rsa = RSA.Create(2048);
        using var c = new CertificateRequest("CN=CZ27182819", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var cesta = Path.Combine(TestData.Dir, Guid.NewGuid().ToString("N") + ".p12");
        File.WriteAllBytes(cesta, c.Export(X509ContentType.Pfx, Heslo));
        return cesta;
    }

    /// <summary>The gateway checks the EIČ's check digit: CZ12345678 fails it, CZ27182819 passes.</summary>
    [Theory]
    [InlineData("27182819", true)]
    [InlineData("12345678", false)]
    public async Task Eet_nastaveni_overeni_a_hotovostni_platba_odeslana_frontou(string ico, bool platne)
    {
        using var app = new TestApp();
        int firma;
        using (var db = app.NewDb())
        {
            var f = new FirmaInfo { Nazev = "Pekárna", Ico = ico, Dic = "CZ" + ico };
            db.FirmaInfo.Add(f);
            db.SaveChanges();
            firma = f.Id;
        }

        var vm = app.Get<EetSettingsViewModel>();
        await vm.InitializeAsync();
        // The EIČ shown in the settings is the seeded company's Dic, that is CZ plus the IČO.
        Assert.Equal("CZ" + ico, await Az(() => vm.Eic));
        (vm.Zapnuto, vm.IdJednotky, vm.IdPokl, vm.CestaCertifikatu, vm.Heslo) = (true, "11", "POKL1", Certifikat(), Heslo);
        await vm.UlozitCommand.ExecuteAsync(null);
        Assert.Equal("Uloženo. Hotovostní a karetní platby se budou evidovat.", vm.StatusMessage);
        Assert.True(vm.MaUlozeneHeslo);

        // Verification is expected to succeed only for the EIČ with a valid check digit; the other
        // shows the text EetKody.Chyba gives for code 6.
        await vm.OveritSpojeniCommand.ExecuteAsync(null);
        Assert.Equal((platne, platne ? "Spojení funguje — zpráva v ověřovacím módu by byla přijata." : EetKody.Chyba(6)),
            (vm.OvereniUspesne, vm.VysledekOvereni));

        // The queue worker is started by hand here; recording the cash payment below queues the
        // sale for it.
        app.Get<EetFrontaWorker>().Start();
        int faktura;
        using (var db = app.NewDb())
        {
            var f = new FakturaVydana { FirmaInfoId = firma, CisloFaktury = "FV7", CenaCelSDph = 250m, Platba = "Hotově", DatumVydani = DateTime.Today };
            db.FakturyVydane.Add(f);
            db.SaveChanges();
            faktura = f.Id;
        }
        await app.Get<IPaymentService>().RecordIssuedPaymentAsync(faktura, 250m, DateTime.Today);

        var z = await Az(() =>
        {
            using var db = app.NewDb();
            // Looks for the single record that has left state Ceka, so the assertions see the
            // worker's outcome rather than the still-queued row.
            return db.EetTrzby.SingleOrDefault(t => t.Stav != EetStav.Ceka);
        });
        Assert.Equal((platne ? EetStav.Evidovano : EetStav.Odmitnuto, platne ? null : (int?)6, 1, "FV7/1", 250m),
            (z.Stav, z.KodChyby, z.Pokusy, z.PoradCis, z.CelkTrzba));
        // Only an accepted sale is expected to carry a 39-character Pok ending in -ff.
        Assert.Equal(platne, z.Pok is { Length: 39 } pok && pok.EndsWith("-ff"));
        Assert.NotNull(z.GlobalTransactionId);

        // „Odeslat znovu" na náhledu (sdílený kontext drží záznam ještě před odesláním workerem):
        // zaevidovaná se neposílá, odmítnutá jde jako další pokus.
        await app.Get<InvoicePreviewViewModel>().ResendEetCommand.ExecuteAsync(z);
        using (var db = app.NewDb())
            Assert.Equal((platne ? 1 : 2, z.Pok), (db.EetTrzby.Single().Pokusy, db.EetTrzby.Single().Pok));
    }

    /// <summary>
    /// Activation for an unknown address must store nothing. The test then seeds an active licence
    /// itself and expects RefreshAsync to mark it inactive.
    /// </summary>
    [Fact]
    public async Task Online_aktivace_je_odmitnuta_a_nic_se_neulozi_obnova_licenci_vypne()
    {
        using var app = new TestApp();
        var vm = app.Get<LicenseViewModel>();
        vm.Email = "jana@pekarna.example";
        await vm.ActivateOnlineCommand.ExecuteAsync(null);
        Assert.Equal("Licence pro jana@pekarna.example nebyla nalezena.", vm.ErrorMessage);
        using (var db = app.NewDb())
        {
            Assert.Empty(db.License);
            db.License.Add(new LicenseInfo { LicenseKey = "", CustomerName = "jana@pekarna.example", IsActive = true, ExpiresAt = DateTime.Now.AddDays(30) });
            db.SaveChanges();
        }

        await app.Get<ILicenseRefreshService>().RefreshAsync();
        using (var db = app.NewDb())
            Assert.False(db.License.Single().IsActive);
    }

    /// <summary>
    /// Checks the main window's start-up work. This covers two ads with image URLs resolved against
    /// the server's base URL, both images saved under Zaucto/ads-images in LocalData, and an
    /// offered update.
    /// </summary>
    [Fact]
    public async Task Hlavni_okno_nacte_reklamy_najde_aktualizaci_a_stahne_ji()
    {
        using var app = new TestApp();
        var vm = app.Get<MainViewModel>();
        await vm.InitializeAsync();

        Assert.Equal([1, 2], vm.ActiveAds.Select(a => a.Id));
        Assert.Equal(server.Url + "/img/1.png", vm.ActiveAds[0].ImageUrl);
        Assert.Contains(vm.CurrentAd, vm.ActiveAds);
        Assert.Equal("https://shop.example/galmerel/checkout", vm.StripeCheckoutUrl);
        var obrazky = Path.Combine(server.LocalData, "Zaucto", "ads-images");
        await Az(() => Directory.Exists(obrazky) && Directory.GetFiles(obrazky).Length == 2 ? obrazky : null);

        var dialog = vm.UpdateDialog;
        Assert.Equal((true, "999.0.0"), (dialog.IsVisible, dialog.NewVersion));
        string? stazeno = null;
        // Replacing LaunchUpdaterAction captures the downloaded file's path instead of starting
        // the updater. The test can then compare its bytes with the server's zip and delete it.
        dialog.LaunchUpdaterAction = cesta => stazeno = cesta;
        await dialog.UpdateCommand.ExecuteAsync(null);
        Assert.Equal(100, dialog.DownloadProgress);
        Assert.Equal(File.ReadAllBytes(server.Zip), File.ReadAllBytes(stazeno!));
        File.Delete(stazeno!);
    }

    [Fact]
    public async Task Hlaseni_problemu_se_odesle()
    {
        using var app = new TestApp();
        var vm = app.Get<ReportIssueDialogViewModel>();
        (vm.UserMessage, vm.UserEmail) = ("Tisk faktury skončil chybou.", "jana@pekarna.example");
        // A report with a message and a contact address is expected to end with WasSent true and a
        // thank-you naming that address.
        await vm.SendReportCommand.ExecuteAsync(null);
        Assert.Equal((true, "Odesláno. Děkujeme — ozveme se na jana@pekarna.example"), (vm.WasSent, vm.StatusMessage));
    }
}
