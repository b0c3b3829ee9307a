/*
 * Exercises CompanyProfileViewModel through its commands, then reads saved rows through NewDb. The
 * first test takes one company through a rejected and an accepted account number, IBAN derivation,
 * logo picking, editing and deletion. The second seeds invoices and reaches the view model through
 * navigation to check the VAT turnover warning.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;

namespace GalmeRel.Tests.ViewModels;

public class CompanyProfileViewModelTests
{
    [Fact]
    public async Task A_company_is_added_with_its_iban_then_edited_and_deleted()
    {
        using var app = new TestApp();
        // The first logo pick returns three bytes and the second returns null. LogoData later
        // still holds the bytes, so a null pick leaves the earlier logo in place.
        var images = new Queue<byte[]?>([[1, 2, 3], null]);
        var vm = app.Get<CompanyProfileViewModel>();
        vm.BrowseImageAction = images.Dequeue;
        await vm.InitializeAsync();
        Assert.Empty(vm.Companies);

        vm.AddCommand.Execute(null);
        (vm.EditingCompany!.Nazev, vm.EditingCompany.Mesto) = ("Alfa s.r.o.", "Praha");
        vm.EditingCompany.Ucet = "19-2000145398";
        vm.EditingCompany.KodBanky = "0800";
        vm.BrowseImageCommand.Execute("Logo");
        vm.BrowseImageCommand.Execute("Logo");
        await vm.SaveCommand.ExecuteAsync(null);
        // 19-2000145398 fails the account check and nothing is saved; changing only its last digit
        // to 9 passes.
        Assert.StartsWith("Neplatné číslo účtu", vm.ErrorMessage);
        Assert.Empty(vm.Companies);

        vm.EditingCompany.Ucet = "19-2000145399";
        await vm.SaveCommand.ExecuteAsync(null);
        var firma = Assert.Single(vm.Companies);
        // The IBAN is built from bank code and account: CZ, check digits 65, bank 0800, prefix 19
        // padded to 000019 and number 2000145399.
        Assert.Equal(("Alfa s.r.o.", "CZ6508000000192000145399"), (firma.Nazev, firma.Iban));
        Assert.Equal([1, 2, 3], firma.LogoData!);
        Assert.Equal(1, firma.FakturaCislo);

        vm.SelectedCompany = firma;
        vm.EditCommand.Execute(null);
        vm.EditingCompany!.Mesto = "Brno";
        vm.EditingCompany.KodFinancnihoUradu = vm.FinancniUrady.Single(u => u.Kod == 461).Kod;
        (vm.EditingCompany.Ucet, vm.EditingCompany.KodBanky) = ("35-670100238", "0300");
        // The listed item still shows Praha before saving, so edits go to a separate
        // EditingCompany rather than the listed instance.
        Assert.Equal("Praha", firma.Mesto);
        await vm.SaveCommand.ExecuteAsync(null);
        using (var db = app.NewDb())
        {
            var ulozena = db.FirmaInfo.Single();
            // After the switch to 35-670100238 at bank 0300, the IBAN is rebuilt the same way: CZ,
            // 45, 0300, 000035, 0670100238.
            Assert.Equal(("Brno", 461, "Alfa s.r.o.", "CZ4503000000350670100238"),
                (ulozena.Mesto, ulozena.KodFinancnihoUradu, ulozena.Nazev, ulozena.Iban));
        }

        // IBAN zadaný ručně zůstává i po změně účtu.
        vm.SelectedCompany = vm.Companies.Single();
        vm.EditCommand.Execute(null);
        (vm.EditingCompany!.Iban, vm.EditingCompany.Ucet, vm.EditingCompany.KodBanky) = ("DE89370400440532013000", "2400123455", "2010");
        await vm.SaveCommand.ExecuteAsync(null);
        using (var db = app.NewDb())
            Assert.Equal("DE89370400440532013000", db.FirmaInfo.Single().Iban);

        vm.SelectedCompany = vm.Companies.Single();
        vm.DeleteCommand.Execute(null);
        Assert.True(vm.IsDeleteConfirmVisible);
        await vm.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Empty(vm.Companies);
    }

    [Fact]
    public async Task The_selected_company_shows_its_turnover_against_the_vat_registration_limit()
    {
        using var app = new TestApp();
        using (var db = app.NewDb())
        {
            var firma = new FirmaInfo { Nazev = "Alfa s.r.o.", Ico = "25596641" };
            db.AddRange(
                new FakturaVydana { FirmaInfo = firma, CisloFaktury = "1", DatumVydani = DateTime.Today, CenaCelSDph = 2_100_000m, Stav = StavFaktury.Nezaplaceno },
                new FakturaVydana { FirmaInfo = firma, CisloFaktury = "2", DatumVydani = DateTime.Today, CenaCelSDph = 100m, MenaKod = "EUR", Stav = StavFaktury.Nezaplaceno });
            db.SaveChanges();
        }
        app.Get<MainViewModel>().NavigateToCompanyProfileCommand.Execute(null);
        var vm = Assert.IsType<CompanyProfileViewModel>(app.Get<INavigationService>().CurrentView);

        vm.SelectedCompany = vm.Companies.Single();
        var obrat = await Servers.StandIn.Az(() => vm.ObratDph);

        // Only the CZK invoice counts: 2 100 000 against the 2 000 000 limit gives 105 percent.
        // The EUR invoice has no rate and is only reported as uncounted.
        Assert.Equal((2_100_000m, 105m), (obrat.Obrat, obrat.ProcentoLimitu));
        Assert.Equal(string.Join(Environment.NewLine,
                $"Roční limit 2 000 000 Kč překročen {DateTime.Today:d. M. yyyy}.",
                $"Plátcem DPH od 1. 1. {DateTime.Today.Year + 1}, přihlášku k registraci podejte do {VatMonitorResult.PridatPracovniDny(DateTime.Today, 10):d. M. yyyy}.",
                "Bez kurzu nezapočteno faktur: 1."),
            vm.UpozorneniObratu);
    }
}
