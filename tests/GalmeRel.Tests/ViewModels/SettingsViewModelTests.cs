using GalmeRel.ViewModels;

namespace GalmeRel.Tests.ViewModels;

public class SettingsViewModelTests
{
    [Fact]
    public async Task Settings_and_vat_rates_are_saved_and_read_back_and_a_theme_choice_is_applied()
    {
        using var app = Vm.App();
        var themes = new List<string>();
        var vm = app.Get<SettingsViewModel>();
        vm.ChangeThemeAction = themes.Add;
        await vm.InitializeAsync();
        Assert.Equal((14, "ks", "Klasický"), (vm.DnuSplatnosti, vm.MernaJednotka, vm.SelectedTheme));
        Assert.Empty(themes);

        vm.DnuSplatnosti = 30;
        vm.MernaJednotka = " hod ";
        vm.VychoziPocetZaznamu = 100;
        vm.SelectedVatRate = vm.VatRates.Single(r => r.Sazba == 15);
        vm.RemoveVatRateCommand.Execute(null);
        vm.AddVatRateCommand.Execute(null);
        vm.SelectedVatRate!.Sazba = 7;
        await vm.SaveCommand.ExecuteAsync(null);

        using (var db = app.NewDb())
        {
            var n = db.Nastaveni.Single();
            Assert.Equal((30, "hod", 100), (n.DnuSplatnosti, n.MernaJednotka, n.VychoziPocetZaznamu));
            Assert.Equal([0, 7, 10, 12, 21], db.DphSazby.Select(r => r.Sazba).OrderBy(s => s).ToList());
        }
        var again = app.Get<SettingsViewModel>();
        await again.InitializeAsync();
        Assert.Equal(30, again.DnuSplatnosti);

        vm.SelectedTheme = "Axiora";
        Assert.Equal(["Axiora"], themes);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Restore_asks_with_the_counts_then_releases_the_database_restores_and_restarts(bool confirmed)
    {
        using var app = Vm.App();
        var calls = app.Get<Calls>();
        var vm = app.Get<SettingsViewModel>();
        vm.ConfirmRestoreAction = msg =>
        {
            calls.Add("confirm " + (msg.Contains("2 vydaných") && msg.Contains("1 přijatých") && msg.Contains("3 adres")));
            return confirmed;
        };
        vm.ReleaseDatabaseAction = () => calls.Add("release");
        vm.AfterRestoreRestartAction = () => calls.Add("restart");
        await vm.LoadBackupsCommand.ExecuteAsync(null);
        vm.SelectedBackup = vm.Backups.Single();

        await vm.RestoreBackupCommand.ExecuteAsync(null);

        Assert.Equal(confirmed
            ? ["count", "confirm True", "release", "restore b.zip", "restart"]
            : ["count", "confirm True"], calls);
    }
}
