/*
 * Tests for user login and lockout, password changes, and licence activation and revalidation.
 * Users are registered through IAuthService and then driven through failed logins, lockout, reset
 * and change. Licence tests either activate a document directly or store a LicenseInfo row by hand
 * and ask the service to validate it, checking the error message prefix for each rejected case.
 */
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
    public async Task Uzivatele_zamceni_odemceni_a_zmena_hesla()
    {
        using var app = new TestApp();
        var svc = app.Get<IAuthService>();
        var admin = await svc.RegisterAsync("Jana", "Nová", "jana", "tajne123", UserRole.SuperAdmin);
        // A second account with an existing login name is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.RegisterAsync("X", "Y", "jana", "x", UserRole.Cteni));

        // The first four wrong passwords give the generic error.
        for (var i = 1; i < 5; i++)
            Assert.Equal("Neplatné přihlašovací jméno nebo heslo.", (await svc.LoginAsync("jana", "spatne")).Error);
        // The fifth locks the account.
        Assert.Contains("Účet zamčen", (await svc.LoginAsync("jana", "spatne")).Error);
        // While locked, even the right password yields no user.
        var zamceny = await svc.LoginAsync("jana", "tajne123");
        Assert.Null(zamceny.User);
        Assert.Contains("zamčený", zamceny.Error);

        // A password reset makes the account usable again with the new password.
        await svc.ResetPasswordAsync(admin.Id, "nove456");
        Assert.NotNull((await svc.LoginAsync("jana", "nove456")).User);
        // A change with the wrong current password returns false and changes nothing.
        Assert.False(await svc.ChangePasswordAsync(admin.Id, "spatne", "x"));
        Assert.True(await svc.ChangePasswordAsync(admin.Id, "nove456", "dalsi789"));
        Assert.NotNull((await svc.LoginAsync("jana", "dalsi789")).User);
        // An unknown login gets the same message as a wrong password.
        Assert.Equal("Neplatné přihlašovací jméno nebo heslo.", (await svc.LoginAsync("nikdo", "x")).Error);
    }

    /// <summary>A licence in the program's format, signed with a key the test makes (not the program's).</summary>
    internal static string Licence(DateTime expirace)
    {
        var xml = new XElement("License",
            new XElement("Id", Guid.NewGuid()),
            new XElement("Type", "Standard"),
            new XElement("Expiration", expirace.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture)),
            new XElement("Customer", new XElement("Name", "Podvodník")),
            new XElement("LicenseAttributes", new XElement("Attribute", new XAttribute("name", "LicenseLevel"), "enterprise")));
        using var klic = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The compact XML without the Signature element is signed with a freshly made P-256 key,
        // so the signature cannot match any key the program checks against.
        var podpis = klic.SignData(Encoding.UTF8.GetBytes(xml.ToString(SaveOptions.DisableFormatting)),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        xml.Add(new XElement("Signature", Convert.ToBase64String(podpis)));
        return xml.ToString();
    }

    [Fact]
    public async Task Soubor_ktery_neni_licenci_se_odmitne()
    {
        using var app = new TestApp();
        var svc = app.Get<ILicenseService>();

        // Well-formed XML that is not a licence fails activation, and nothing is stored.
        var r = await svc.ActivateLicenseAsync("<Faktura/>");

        Assert.False(r.IsValid);
        Assert.StartsWith("Chyba při aktivaci", r.ErrorMessage);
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
            // The row is stored directly, bypassing activation; "podvrh" is swapped for a licence
            // signed with a foreign key, and "<License>" is left as a truncated document.
            db.License.Add(new LicenseInfo
            {
                LicenseType = typ, ExpiresAt = DateTime.Now.AddDays(dnu), IsActive = true,
                MachineId = tentoPocitac ? svc.GetMachineId() : "JINY", LicenseKey = klic == "podvrh" ? Licence(DateTime.Now.AddDays(dnu)) : klic
            });
            db.SaveChanges();
        }

        var r = await svc.ValidateCurrentLicenseAsync();

        Assert.False(r.IsValid);
        // Only the start of the message is compared.
        Assert.StartsWith(chyba, r.ErrorMessage);
    }
}
