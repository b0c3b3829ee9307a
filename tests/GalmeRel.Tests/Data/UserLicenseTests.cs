using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;

namespace GalmeRel.Tests.Data;

public class UserLicenseTests
{
    [Fact]
    public async Task Uzivatele_prvni_superadmin_prihlaseni_zamceni_a_hesla()
    {
        using var app = new TestApp();
        var svc = app.Get<IAuthService>();
        Assert.False(await svc.HasAnyUserAsync());
        var admin = await svc.RegisterAsync("Jana", "Nová", "jana", "tajne123", UserRole.SuperAdmin);
        Assert.True(await svc.HasSuperAdminAsync());
        Assert.Equal(admin.Id, (await svc.LoginAsync("jana", "tajne123")).User?.Id);
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.RegisterAsync("X", "Y", "jana", "x", UserRole.Cteni));

        for (var i = 1; i < 5; i++)
            Assert.Contains($"Zbývá {5 - i} pokusů", (await svc.LoginAsync("jana", "spatne")).Error);
        Assert.Contains("Účet zamčen", (await svc.LoginAsync("jana", "spatne")).Error);
        var zamceny = await svc.LoginAsync("jana", "tajne123");
        Assert.Null(zamceny.User);
        Assert.Contains("zamčený", zamceny.Error);

        await svc.ResetPasswordAsync(admin.Id, "nove456");
        Assert.NotNull((await svc.LoginAsync("jana", "nove456")).User);
        Assert.False(await svc.ChangePasswordAsync(admin.Id, "spatne", "x"));
        Assert.True(await svc.ChangePasswordAsync(admin.Id, "nove456", "dalsi789"));
        Assert.NotNull((await svc.LoginAsync("jana", "dalsi789")).User);
        Assert.Equal("Neplatné přihlašovací jméno.", (await svc.LoginAsync("nikdo", "x")).Error);

        var petr = await svc.RegisterAsync("Petr", "Malý", "petr", "heslo", UserRole.Ucetni);
        await svc.DeactivateUserAsync(petr.Id);
        Assert.Equal("Účet je deaktivován.", (await svc.LoginAsync("petr", "heslo")).Error);
        petr.IsActive = true;
        petr.Role = UserRole.Admin;
        await svc.UpdateUserAsync(petr);
        Assert.Equal(UserRole.Admin, (await svc.LoginAsync("petr", "heslo")).User?.Role);
        Assert.Equal(new[] { "Malý", "Nová" }, (await svc.GetAllUsersAsync()).Select(u => u.Prijmeni));
    }

    [Fact]
    public async Task Zkusebni_verze_jen_jednou_na_pocitac()
    {
        using var app = new TestApp();
        var svc = app.Get<ILicenseService>();
        Assert.Equal("Žádná aktivní licence.", (await svc.ValidateCurrentLicenseAsync()).ErrorMessage);

        var trial = await svc.ActivateTrialAsync(30);
        Assert.True(trial.IsValid);
        Assert.Equal((LicenseType.Trial, svc.GetMachineId(), 29), (trial.License!.LicenseType, trial.License.MachineId, trial.License.DaysRemaining));
        Assert.False((await svc.ActivateTrialAsync(30)).IsValid);
        await svc.DeactivateLicenseAsync();
        Assert.Null(await svc.GetCurrentLicenseAsync());
        Assert.Contains("již byla", (await svc.ActivateTrialAsync(30)).ErrorMessage);
    }

    /// <summary>A licence in the program's format, signed with a key the test makes (not the program's).</summary>
    private static string Licence(DateTime expirace, bool podepsat = true)
    {
        var xml = new XElement("License",
            new XElement("Id", Guid.NewGuid()),
            new XElement("Type", "Standard"),
            new XElement("Expiration", expirace.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture)),
            new XElement("Customer", new XElement("Name", "Podvodník")),
            new XElement("LicenseAttributes", new XElement("Attribute", new XAttribute("name", "LicenseLevel"), "enterprise")));
        if (podepsat)
        {
            using var klic = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var podpis = klic.SignData(Encoding.UTF8.GetBytes(xml.ToString(SaveOptions.DisableFormatting)),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            xml.Add(new XElement("Signature", Convert.ToBase64String(podpis)));
        }
        return xml.ToString();
    }

    [Theory]
    [InlineData("cizi klic", "Neplatná licence: Podpis licence je neplatný.")]
    [InlineData("bez podpisu", "Neplatná licence: Podpis licence je neplatný.")]
    [InlineData("propadla", "Neplatná licence: Platnost licence vypršela.; Podpis licence je neplatný.")]
    [InlineData("neni licence", "Chyba při aktivaci")]
    public async Task Licencni_soubor_bez_platneho_podpisu_se_odmitne(string pripad, string chyba)
    {
        using var app = new TestApp();
        var svc = app.Get<ILicenseService>();
        var soubor = pripad switch
        {
            "cizi klic" => Licence(DateTime.Now.AddYears(1)),
            "bez podpisu" => Licence(DateTime.Now.AddYears(1), podepsat: false),
            "propadla" => Licence(DateTime.Now.AddDays(-1)),
            _ => "<Faktura/>",
        };

        var r = await svc.ActivateLicenseAsync(soubor);

        Assert.False(r.IsValid);
        Assert.StartsWith(chyba, r.ErrorMessage);
        Assert.Null(await svc.GetCurrentLicenseAsync());
    }

    /// <summary>The stored licence is checked again on every start.</summary>
    [Theory]
    [InlineData(LicenseType.Trial, -5, true, "TRIAL-x", "Licence vypršela")]
    [InlineData(LicenseType.Standard, 100, false, "", "Licence je vázána na jiný počítač.")]
    [InlineData(LicenseType.Enterprise, 100, true, "podvrh", "Podpis licence je neplatný.")]
    [InlineData(LicenseType.Standard, 100, true, "<License>", "Licenční soubor je poškozený.")]
    public async Task Ulozena_licence_se_overi_znovu(LicenseType typ, int dnu, bool tentoPocitac, string klic, string chyba)
    {
        using var app = new TestApp();
        var svc = app.Get<ILicenseService>();
        using (var db = app.NewDb())
        {
            db.License.Add(new LicenseInfo
            {
                LicenseType = typ, ExpiresAt = DateTime.Now.AddDays(dnu), IsActive = true,
                MachineId = tentoPocitac ? svc.GetMachineId() : "JINY", LicenseKey = klic == "podvrh" ? Licence(DateTime.Now.AddDays(dnu)) : klic
            });
            db.SaveChanges();
        }

        var r = await svc.ValidateCurrentLicenseAsync();

        Assert.False(r.IsValid);
        Assert.StartsWith(chyba, r.ErrorMessage);
    }
}
