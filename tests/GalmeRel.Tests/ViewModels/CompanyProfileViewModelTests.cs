using GalmeRel.Core.Enums;
using GalmeRel.ViewModels;

namespace GalmeRel.Tests.ViewModels;

public class CompanyProfileViewModelTests
{
    [Fact]
    public async Task A_company_is_added_from_ares_with_its_iban_then_edited_and_deleted()
    {
        using var app = new TestApp();
        var images = new Queue<byte[]?>([[1, 2, 3], null]);
        var vm = app.Get<CompanyProfileViewModel>();
        vm.BrowseImageAction = images.Dequeue;
        await vm.InitializeAsync();
        Assert.Empty(vm.Companies);

        vm.AddCommand.Execute(null);
        vm.EditingCompany!.Ico = "25596641";
        await vm.NacistZAresCommand.ExecuteAsync(null);
        vm.EditingCompany.Ucet = "19-2000145398";
        vm.EditingCompany.KodBanky = "0800";
        vm.BrowseImageCommand.Execute("Logo");
        vm.BrowseImageCommand.Execute("Logo");
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.StartsWith("Neplatné číslo účtu", vm.ErrorMessage);
        Assert.Empty(vm.Companies);

        vm.EditingCompany.Ucet = "19-2000145399";
        await vm.SaveCommand.ExecuteAsync(null);
        var firma = Assert.Single(vm.Companies);
        Assert.Equal(("Alfa s.r.o.", SubjektTyp.Sro, DphStatus.PlatceDph), (firma.Nazev, firma.SubjektTyp, firma.DphStatus));
        Assert.Equal("CZ6508000000192000145399", firma.Iban);
        Assert.Equal([1, 2, 3], firma.LogoData!);
        Assert.Equal(1, firma.FakturaCislo);

        vm.SelectedCompany = firma;
        vm.EditCommand.Execute(null);
        vm.EditingCompany!.Mesto = "Brno";
        vm.EditingCompany.KodFinancnihoUradu = vm.FinancniUrady.Single(u => u.Kod == 461).Kod;
        Assert.Equal("Praha", firma.Mesto);
        await vm.SaveCommand.ExecuteAsync(null);
        using (var db = app.NewDb())
        {
            var ulozena = db.FirmaInfo.Single();
            Assert.Equal(("Brno", 461, "Alfa s.r.o."), (ulozena.Mesto, ulozena.KodFinancnihoUradu, ulozena.Nazev));
        }

        vm.SelectedCompany = vm.Companies.Single();
        vm.DeleteCommand.Execute(null);
        Assert.True(vm.IsDeleteConfirmVisible);
        await vm.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Empty(vm.Companies);
    }
}
