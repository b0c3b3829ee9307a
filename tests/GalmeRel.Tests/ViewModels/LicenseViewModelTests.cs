using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GalmeRel.Tests.ViewModels;

public class LicenseViewModelTests
{
    [Fact]
    public async Task Trial_activation_is_shown_once_per_machine_and_deactivation_clears_it()
    {
        using var app = new TestApp();
        var main = app.Get<MainViewModel>();
        main.NavigateToLicenseCommand.Execute(null);
        var vm = Assert.IsType<LicenseViewModel>(app.Get<INavigationService>().CurrentView);
        Assert.Null(vm.License);
        Assert.False(vm.IsValid);
        Assert.Equal("Žádná aktivní licence.", vm.StatusMessage);
        Assert.Equal((0, 25), (vm.IssuedInvoiceCount, vm.FreeTierLimit));
        Assert.NotEmpty(vm.MachineId);

        await vm.ActivateTrialCommand.ExecuteAsync(null);
        Assert.True(vm.License!.IsTrial);
        Assert.True(vm.IsValid && main.IsPremium);
        Assert.Null(vm.ErrorMessage);

        await vm.DeactivateCommand.ExecuteAsync(null);
        Assert.Null(vm.License);
        Assert.False(vm.IsValid || main.IsPremium);

        await vm.ActivateTrialCommand.ExecuteAsync(null);
        Assert.StartsWith("Zkušební verze již byla", vm.ErrorMessage);
        Assert.Null(vm.License);
    }

    [Fact]
    public async Task A_licence_file_signed_with_another_key_and_an_online_activation_are_refused()
    {
        using var app = new TestApp(s => s.AddSingleton<IOnlineLicenseService, RefusingOnlineLicense>());
        var vm = app.Get<LicenseViewModel>();
        await vm.InitializeAsync();

        var lic = new XElement("License", new XElement("Type", "Standard"), new XElement("Expiration", "2099-01-01"),
            new XElement("Customer", new XElement("Name", "Padělatel")));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var sig = key.SignData(Encoding.UTF8.GetBytes(lic.ToString(SaveOptions.DisableFormatting)),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        lic.Add(new XElement("Signature", Convert.ToBase64String(sig)));
        var path = Path.Combine(TestData.Dir, $"{Guid.NewGuid():N}.lic");
        File.WriteAllText(path, lic.ToString());
        vm.OpenFileAction = () => path;

        await vm.ActivateFromFileCommand.ExecuteAsync(null);
        Assert.Equal("Neplatná licence: Podpis licence je neplatný.", vm.ErrorMessage);
        Assert.Null(vm.License);

        vm.Email = "kupec@example.cz";
        await vm.ActivateOnlineCommand.ExecuteAsync(null);
        Assert.Equal("Licence nebyla nalezena.", vm.ErrorMessage);
        Assert.False(vm.IsValid);
        using var db = app.NewDb();
        Assert.Empty(db.License);
    }
}
