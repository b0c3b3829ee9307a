/*
 * Drives the warehouse screen. LoadAsync fetches one page of products from IWarehouseService using
 * the search text, the category and type filters and the paging state. It refills Products,
 * restores the selection by Id and refreshes three stock statistics. The product card is a set of
 * Edit* buffers filled by AddProduct or EditProduct, and _editingProduct tells SaveProductAsync
 * whether to create or update. The category panel works on SelectedCategory and stock movements
 * work on SelectedProduct. InitializeAsync has to run first: it applies the page size from
 * settings and loads Categories, which EditProduct searches.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// „Sklad": produkty a zásoby — hledání a filtry, karta produktu, kategorie, příjem a výdej
/// zboží, statistiky skladu.
/// </summary>
public partial class WarehouseViewModel : ViewModelBase
{
    /// <summary>Jen přesně „Příjem" zvyšuje zásobu, každý jiný typ pohybu ji snižuje.</summary>
    public const string TypPrijem = "Příjem";
    /// <summary>
    /// Passed as the command parameter for an issue. By the rule above, this or any other value
    /// except TypPrijem lowers stock.
    /// </summary>
    public const string TypVydej = "Výdej";

    private readonly IWarehouseService _warehouseService;
    private readonly ISettingsService _settingsService;
    private readonly VatCalculator _vatCalculator;

    /// <summary>
    /// Receives LoadAsync in the constructor, so paging actions go through the same load path as
    /// filters and search.
    /// </summary>
    public PaginationViewModel Paging { get; }

    public ObservableCollection<Produkt> Products { get; } = new();
    public ObservableCollection<Kategorie> Categories { get; } = new();

    [ObservableProperty] private Produkt? _selectedProduct;
    [ObservableProperty] private string? _searchText;
    /// <summary>
    /// Changing this filter or FilterTyp reloads from the first page through the partial change
    /// handlers below. SearchText has no such handler and waits for SearchCommand.
    /// </summary>
    [ObservableProperty] private Kategorie? _filterKategorie;

    [ObservableProperty]
    private ProduktTyp? _filterTyp;

    // Statistiky
    [ObservableProperty] private int _pocetProduktu;
    /// <summary>
    /// These statistics are refilled at the end of every LoadAsync by argument-less service calls.
    /// They therefore ignore the filters and paging.
    /// </summary>
    [ObservableProperty] private int _pocetPodMinimem;
    [ObservableProperty] private decimal _hodnotaSkladu;

    // Karta produktu
    [ObservableProperty] private bool _isEditing;
    /// <summary>
    /// The card binds to these buffers instead of the Produkt itself, so cancelling leaves
    /// SelectedProduct untouched. The initial values match what AddProduct resets to.
    /// </summary>
    [ObservableProperty] private string _editNazev = string.Empty;
    [ObservableProperty] private string? _editKod;
    [ObservableProperty] private string? _editEan;
    [ObservableProperty] private string? _editPopis;
    [ObservableProperty] private Kategorie? _editKategorie;
    [ObservableProperty] private string _editMjTyp = "ks";
    [ObservableProperty] private decimal _editCenaBezDph;
    /// <summary>
    /// VAT rate as a whole percentage, the form VatCalculator takes (21 means 21 %).
    /// </summary>
    [ObservableProperty] private int _editDphPr = 21;
    [ObservableProperty] private decimal _editNakupniCena;
    [ObservableProperty] private decimal _editMinimalniMnozstvi;
    [ObservableProperty] private string? _editPoznamka;

    [ObservableProperty]
    private ProduktTyp _editTyp;

    /// <summary>Null = karta zakládá nový produkt.</summary>
    private Produkt? _editingProduct;

    // Kategorie
    [ObservableProperty] private Kategorie? _selectedCategory;
    /// <summary>
    /// One text box serves both adding and renaming. Selecting a category copies its name here, and
    /// clearing the selection empties it.
    /// </summary>
    [ObservableProperty] private string _categoryName = string.Empty;

    // Skladový pohyb vybraného produktu
    [ObservableProperty] private decimal _pohybMnozstvi;
    /// <summary>
    /// Movement inputs. CreateMovementAsync requires a quantity above zero and resets all three
    /// only after a successful write. A null price goes to the movement as null.
    /// </summary>
    [ObservableProperty] private decimal? _pohybCena;
    [ObservableProperty] private string? _pohybPoznamka;

    public WarehouseViewModel(IWarehouseService warehouseService, ISettingsService settingsService, VatCalculator vatCalculator)
    {
        _warehouseService = warehouseService;
        _settingsService = settingsService;
        _vatCalculator = vatCalculator;

        Paging = new PaginationViewModel(LoadAsync, 50);
    }

    /// <summary>
    /// Order matters. The page size must be set before the first LoadAsync so the first page
    /// already has the configured size. Categories load before products. Missing settings fall back
    /// to 50 records per page.
    /// </summary>
    public override async Task InitializeAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        Paging.PageSize = settings?.VychoziPocetZaznamu ?? 50;
        await LoadCategoriesAsync();
        await LoadAsync();
    }

    partial void OnFilterTypChanged(ProduktTyp? value) => Reload();
    partial void OnFilterKategorieChanged(Kategorie? value) => Reload();
    partial void OnSelectedCategoryChanged(Kategorie? value) => CategoryName = value?.Nazev ?? string.Empty;

    /// <summary>
    /// The filter change handlers are synchronous, so they fire LoadCommand instead of awaiting
    /// LoadAsync. Resetting to page one first keeps a narrower filter from asking for a page past
    /// its results.
    /// </summary>
    private void Reload()
    {
        Paging.ResetToFirstPage();
        LoadCommand.Execute(null);
    }

    /// <summary>
    /// Explicit search: back to page one, then reload with the current text.
    /// </summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        Paging.ResetToFirstPage();
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // The Id is captured before Products.Clear drops the bound item.
            var selectedId = SelectedProduct?.Id;
            var result = await _warehouseService.GetProductsPagedAsync(
                SearchText, FilterKategorie?.Id, FilterTyp, Paging.CurrentPage, Paging.PageSize);
            Products.Clear();
            foreach (var p in result.Items)
                Products.Add(p);
            Paging.UpdateFromResult(result);
            // The selection is matched by Id, so it becomes null when the product is not on the
            // refreshed page or no longer passes the filters.
            SelectedProduct = Products.FirstOrDefault(p => p.Id == selectedId);

            // The statistics are fetched after the list. An exception from any of these calls
            // leaves the new list in place and only sets ErrorMessage.
            PocetProduktu = await _warehouseService.GetProductCountAsync();
            PocetPodMinimem = await _warehouseService.GetLowStockCountAsync();
            HodnotaSkladu = await _warehouseService.GetTotalStockValueAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při načítání skladu: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds Categories from the service; EditProduct searches this list for the product's
    /// KategorieId.
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        var categories = await _warehouseService.GetCategoriesAsync();
        Categories.Clear();
        foreach (var k in categories)
            Categories.Add(k);
    }

    /// <summary>
    /// Opens an empty card. A null _editingProduct makes SaveProductAsync create a new product of
    /// type Zbozi with the unit "ks" and a 21 % rate.
    /// </summary>
    [RelayCommand]
    private void AddProduct()
    {
        _editingProduct = null;
        EditNazev = string.Empty;
        EditKod = null;
        EditEan = null;
        EditPopis = null;
        EditKategorie = null;
        EditMjTyp = "ks";
        EditCenaBezDph = 0;
        EditDphPr = 21;
        EditNakupniCena = 0;
        EditMinimalniMnozstvi = 0;
        EditTyp = ProduktTyp.Zbozi;
        EditPoznamka = null;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditProduct()
    {
        if (SelectedProduct is null)
        {
            ShowToast("Nejprve vyberte produkt ze seznamu.");
            return;
        }

        // The original is kept so saving can carry over Id, supplier, stock quantity and creation
        // date, which the card does not edit.
        _editingProduct = SelectedProduct;
        EditNazev = SelectedProduct.Nazev;
        EditKod = SelectedProduct.Kod;
        EditEan = SelectedProduct.Ean;
        EditPopis = SelectedProduct.Popis;
        // If the loaded list has no category with this Id, the card shows none, and saving then
        // stores a null KategorieId.
        EditKategorie = Categories.FirstOrDefault(k => k.Id == SelectedProduct.KategorieId);
        EditMjTyp = SelectedProduct.MjTyp;
        EditCenaBezDph = SelectedProduct.CenaBezDph;
        EditDphPr = SelectedProduct.DphPr;
        EditNakupniCena = SelectedProduct.NakupniCena;
        EditMinimalniMnozstvi = SelectedProduct.MinimalniMnozstvi;
        EditTyp = SelectedProduct.Typ;
        EditPoznamka = SelectedProduct.Poznamka;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveProductAsync()
    {
        if (string.IsNullOrWhiteSpace(EditNazev))
        {
            ShowToast("Název je povinný.");
            return;
        }

        // The gross price is never typed in. It is computed from the net price and rate by
        // VatCalculator for a quantity of one. The creation date keeps the original, or takes the
        // current time for a new product.
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // Zásoba se mění jen skladovými pohyby; úprava karty ji přenese beze změny.
            var product = new Produkt
            {
                Id = _editingProduct?.Id ?? 0,
                Nazev = EditNazev.Trim(),
                Kod = EditKod,
                Ean = EditEan,
                Popis = EditPopis,
                KategorieId = EditKategorie?.Id,
                DodavatelId = _editingProduct?.DodavatelId,
                MjTyp = EditMjTyp,
                CenaBezDph = EditCenaBezDph,
                DphPr = EditDphPr,
                CenaSDph = _vatCalculator.CalculateFromNet(EditCenaBezDph, 1, EditDphPr).UnitGross,
                NakupniCena = EditNakupniCena,
                SkladoveMnozstvi = _editingProduct?.SkladoveMnozstvi ?? 0,
                MinimalniMnozstvi = EditMinimalniMnozstvi,
                Typ = EditTyp,
                Poznamka = EditPoznamka,
                DatumVytvoreni = _editingProduct?.DatumVytvoreni ?? DateTime.Now
            };

            // A new product is sent with Id 0. Selecting the new object lets LoadAsync try to
            // reselect it by its Id after the reload.
            if (_editingProduct is null)
            {
                await _warehouseService.CreateProductAsync(product);
                SelectedProduct = product;
            }
            else
            {
                await _warehouseService.UpdateProductAsync(product);
            }

            // The card closes only after a successful write. On failure it stays open with the
            // user's values next to the error message.
            IsEditing = false;
            _editingProduct = null;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při ukládání: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Closes the card without writing. The edits lived only in the Edit* buffers, so the listed
    /// product is unchanged.
    /// </summary>
    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        _editingProduct = null;
    }

    [RelayCommand]
    private async Task DeleteProductAsync()
    {
        if (SelectedProduct is null)
        {
            ShowToast("Nejprve vyberte produkt ze seznamu.");
            return;
        }

        // Produkt se jen deaktivuje (zůstává u dokladů a pohybů).
        await _warehouseService.DeleteProductAsync(SelectedProduct.Id);
        // The name is read for the message before the selection is cleared.
        ShowToast($"Produkt {SelectedProduct.Nazev} byl smazán.");
        SelectedProduct = null;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task AddCategoryAsync()
    {
        if (string.IsNullOrWhiteSpace(CategoryName))
        {
            ShowToast("Zadejte název kategorie.");
            return;
        }

        // The created category becomes selected, which rewrites CategoryName with the stored name.
        // Only categories are reloaded, because no product changed.
        SelectedCategory = await _warehouseService.CreateCategoryAsync(new Kategorie { Nazev = CategoryName.Trim() });
        await LoadCategoriesAsync();
    }

    [RelayCommand]
    private async Task RenameCategoryAsync()
    {
        if (SelectedCategory is null || string.IsNullOrWhiteSpace(CategoryName))
        {
            ShowToast("Vyberte kategorii a zadejte název.");
            return;
        }

        // A fresh Kategorie carries the Id and the unchanged Popis, so only the name differs.
        // Products are reloaded after the categories.
        await _warehouseService.UpdateCategoryAsync(new Kategorie
        {
            Id = SelectedCategory.Id,
            Nazev = CategoryName.Trim(),
            Popis = SelectedCategory.Popis
        });
        await LoadCategoriesAsync();
        await LoadAsync();
    }

    [RelayCommand]
    private async Task DeleteCategoryAsync()
    {
        if (SelectedCategory is null)
        {
            ShowToast("Vyberte kategorii.");
            return;
        }

        // Produkty smazané kategorie zůstanou bez kategorie.
        await _warehouseService.DeleteCategoryAsync(SelectedCategory.Id);
        // Clearing the selection also empties CategoryName through the change handler.
        SelectedCategory = null;
        await LoadCategoriesAsync();
        await LoadAsync();
    }

    /// <summary>Příjem nebo výdej vybraného produktu; parametr je TypPrijem nebo TypVydej.</summary>
    [RelayCommand]
    private async Task CreateMovementAsync(string typPohybu)
    {
        if (SelectedProduct is null)
        {
            ShowToast("Nejprve vyberte produkt ze seznamu.");
            return;
        }
        // The quantity is always positive, and the direction comes only from the type. Zero and
        // negative amounts are refused here; for example, receiving 5 raises stock by 5 and
        // issuing 5 lowers it by 5.
        if (PohybMnozstvi <= 0)
        {
            ShowToast("Množství musí být větší než nula.");
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            await _warehouseService.CreateMovementAsync(new SkladovyPohyb
            {
                ProduktId = SelectedProduct.Id,
                TypPohybu = typPohybu,
                Mnozstvi = PohybMnozstvi,
                CenaZaJednotku = PohybCena,
                Poznamka = PohybPoznamka
            });
            // The message is built before the inputs are reset, because it reads PohybMnozstvi.
            ShowToast($"{typPohybu}: {PohybMnozstvi} {SelectedProduct.MjTyp} {SelectedProduct.Nazev}");
            PohybMnozstvi = 0;
            PohybCena = null;
            PohybPoznamka = null;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při zápisu pohybu: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
