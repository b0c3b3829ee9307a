/*
 * Changes settings and VAT rates through the settings view model and saves them. It then checks
 * the stored values in the database and in a fresh view model, and checks that only a later theme
 * choice calls the theme action.
 */
using GalmeRel.ViewModels;

namespace GalmeRel.Tests.ViewModels;

public class SettingsViewModelTests
{
    [Fact]
    public async Task Settings_and_vat_rates_are_saved_and_read_back_and_a_theme_choice_is_applied()
    {
        using var app = new TestApp();
        var themes = new List<string>();
        var vm = app.Get<SettingsViewModel>();
        vm.ChangeThemeAction = themes.Add;
        await vm.InitializeAsync();
        Assert.Equal((14, "ks", "Klasický"), (vm.DnuSplatnosti, vm.MernaJednotka, vm.SelectedTheme));
        // Loading the stored theme does not call the theme action.
        Assert.Empty(themes);

        vm.DnuSplatnosti = 30;
        // The database check shows that the surrounding spaces are trimmed on save.
        vm.MernaJednotka = " hod ";
        vm.VychoziPocetZaznamu = 100;
        vm.SelectedVatRate = vm.VatRates.Single(r => r.Sazba == 15);
        vm.RemoveVatRateCommand.Execute(null);
        // The added rate becomes the selected one, so it can be set to 7 at once.
        vm.AddVatRateCommand.Execute(null);
        vm.SelectedVatRate!.Sazba = 7;
        await vm.SaveCommand.ExecuteAsync(null);

        using (var db = app.NewDb())
        {
            var n = db.Nastaveni.Single();
            Assert.Equal((30, "hod", 100), (n.DnuSplatnosti, n.MernaJednotka, n.VychoziPocetZaznamu));
            // The removed 15 is gone, and the new 7 is stored beside the other rates.
            Assert.Equal([0, 7, 10, 12, 21], db.DphSazby.Select(r => r.Sazba).OrderBy(s => s).ToList());
        }
        var again = app.Get<SettingsViewModel>();
        await again.InitializeAsync();
        Assert.Equal(30, again.DnuSplatnosti);

        vm.SelectedTheme = "Axiora";
        Assert.Equal(["Axiora"], themes);
    }
}
