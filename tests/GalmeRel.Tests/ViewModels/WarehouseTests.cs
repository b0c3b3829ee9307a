/*
 * Drives the warehouse view model through its product commands and checks the derived statistics
 * and the product list after each step. The Save helper always opens a new product form, fills it
 * with a sale price of 100 and saves it. One test follows a product from creation through a
 * receipt, an issue, an edit and deletion. The other creates goods and services, one of them in a
 * category, and checks that type and category filters narrow the list.
 */
using GalmeRel.Core.Enums;
using GalmeRel.ViewModels;

namespace GalmeRel.Tests.ViewModels;

public class WarehouseTests
{
    static async Task Save(WarehouseViewModel vm, string nazev, ProduktTyp typ, decimal nakup = 0, decimal minimum = 0)
    {
        vm.AddProductCommand.Execute(null);
        (vm.EditNazev, vm.EditTyp, vm.EditNakupniCena, vm.EditCenaBezDph, vm.EditMinimalniMnozstvi) = (nazev, typ, nakup, 100m, minimum);
        // Purchase price and minimum quantity default to 0 when the caller omits them.
        await vm.SaveProductCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task A_product_is_created_received_issued_edited_and_deleted_and_the_statistics_follow()
    {
        using var app = new TestApp();
        var vm = app.Get<WarehouseViewModel>();
        await vm.InitializeAsync();
        await Save(vm, "Šroub", ProduktTyp.Zbozi, nakup: 10m, minimum: 5m);
        var p = Assert.Single(vm.Products);
        // 121 is the sale price of 100 with 21 percent added.
        Assert.Equal(121m, p.CenaSDph);
        // Stock starts at 0, below the minimum of 5, so the product counts as under minimum and
        // the stock value is 0.
        Assert.Equal((1, 1, 0m), (vm.PocetProduktu, vm.PocetPodMinimem, vm.HodnotaSkladu));

        vm.SelectedProduct = p;
        vm.PohybMnozstvi = 8m;
        await vm.CreateMovementCommand.ExecuteAsync(WarehouseViewModel.TypPrijem);
        // Receiving 8 lifts the stock above the minimum, and the value is 8 × purchase price 10 =
        // 80.
        Assert.Equal((8m, 0, 80m), (vm.SelectedProduct!.SkladoveMnozstvi, vm.PocetPodMinimem, vm.HodnotaSkladu));
        vm.PohybMnozstvi = 5m;
        await vm.CreateMovementCommand.ExecuteAsync(WarehouseViewModel.TypVydej);
        // Issuing 5 leaves 3, which is below the minimum again and worth 3 × 10 = 30.
        Assert.Equal((3m, 1, 30m), (vm.SelectedProduct!.SkladoveMnozstvi, vm.PocetPodMinimem, vm.HodnotaSkladu));

        vm.EditProductCommand.Execute(null);
        vm.EditNazev = "Vrut";
        await vm.SaveProductCommand.ExecuteAsync(null);
        // Editing the name leaves the stock quantity untouched.
        Assert.Equal(("Vrut", 3m), (vm.Products.Single().Nazev, vm.Products.Single().SkladoveMnozstvi));

        // This deletes the product that is still selected from the movements.
        await vm.DeleteProductCommand.ExecuteAsync(null);
        Assert.Empty(vm.Products);
        Assert.Equal(0, vm.PocetProduktu);
    }

    [Fact]
    public async Task Filters_by_type_and_category_list_only_matching_products()
    {
        using var app = new TestApp();
        var vm = app.Get<WarehouseViewModel>();
        await vm.InitializeAsync();
        vm.CategoryName = "Práce";
        await vm.AddCategoryCommand.ExecuteAsync(null);
        await Save(vm, "Hřebík", ProduktTyp.Zbozi);
        await Save(vm, "Montáž", ProduktTyp.Sluzba);
        vm.AddProductCommand.Execute(null);
        (vm.EditNazev, vm.EditTyp, vm.EditKategorie) = ("Revize", ProduktTyp.Sluzba, vm.Categories.Single());
        await vm.SaveProductCommand.ExecuteAsync(null);
        Assert.Equal(3, vm.Products.Count);

        vm.FilterTyp = ProduktTyp.Sluzba;
        // Setting a filter starts the load command, so the test waits on its running task before
        // reading the list.
        await vm.LoadCommand.ExecutionTask!;
        Assert.Equal(["Montáž", "Revize"], vm.Products.Select(p => p.Nazev));
        vm.FilterTyp = ProduktTyp.Zbozi;
        await vm.LoadCommand.ExecutionTask!;
        Assert.Equal(["Hřebík"], vm.Products.Select(p => p.Nazev));
        vm.FilterTyp = null;
        // With the type filter cleared, the category filter alone leaves only the product saved
        // with that category.
        vm.FilterKategorie = vm.Categories.Single();
        await vm.LoadCommand.ExecutionTask!;
        Assert.Equal(["Revize"], vm.Products.Select(p => p.Nazev));
    }
}
