/*
 * Tests the licence screen: a trial activates once per machine and can be deactivated, and a
 * licence file whose signature doesn't verify is refused and not stored. MainViewModel.IsPremium
 * must follow the licence state each time.
 */
using GalmeRel.Tests.Data;
using GalmeRel.ViewModels;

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

        await vm.ActivateTrialCommand.ExecuteAsync(null);
        Assert.True(vm.License!.IsTrial);
        Assert.True(vm.IsValid && main.IsPremium);
        Assert.Null(vm.ErrorMessage);

        await vm.DeactivateCommand.ExecuteAsync(null);
        Assert.Null(vm.License);
        Assert.False(vm.IsValid || main.IsPremium);

        // After deactivation a second trial is refused, so the one-per-machine record survives
        // clearing the licence.
        await vm.ActivateTrialCommand.ExecuteAsync(null);
        Assert.StartsWith("Zkušební verze již byla", vm.ErrorMessage);
        Assert.Null(vm.License);
    }

    [Fact]
    public async Task A_licence_file_signed_with_another_key_is_refused()
    {
        using var app = new TestApp();
        var vm = app.Get<LicenseViewModel>();
        await vm.InitializeAsync();
        var path = Path.Combine(TestData.Dir, $"{Guid.NewGuid():N}.lic");
        // The licence expires a year ahead, so expiry can't be why it is refused; the expected
        // message names the signature.
        File.WriteAllText(path, UserLicenseTests.Licence(DateTime.Now.AddYears(1)));
        vm.OpenFileAction = () => path;

        await vm.ActivateFromFileCommand.ExecuteAsync(null);

        Assert.Equal("Neplatná licence: Podpis licence je neplatný.", vm.ErrorMessage);
        Assert.False(vm.IsValid);
        using var db = app.NewDb();
        // A refused file leaves the License table empty.
        Assert.Empty(db.License);
    }
}
