using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Services;

/// <summary>
/// Služba pro správu skladu a produktů.
/// </summary>
public interface IWarehouseService
{
    // === SKLADY ===

    /// <summary>
    /// Hledat v seznamu položek skladu.
    /// </summary>
    Task<List<SkladZbozi>> GetItemsAsync(string? searchText);

    /// <summary>
    /// Navrati jednu polozku skladu podle ID.
    /// </summary>
    Task<SkladZbozi?> GetByIdAsync(int id);

    /// <summary>
    /// Najit polozky skladu podle faktury.
    /// </summary>
    Task<List<SkladZbozi>> GetByInvoiceIdAsync(int invoiceId);

    // === PRODUKTY ===

    /// <summary>
    /// Hledat v seznamu produktu s filtry (kategorie, typ, text).
    /// </summary>
    Task<List<Produkt>> GetProductsAsync(string? searchText = null, int? kategorieId = null, ProduktTyp? typ = null);

    /// <summary>
    /// Stránkovaná varianta GetProductsAsync().
    /// </summary>
    Task<PagedResult<Produkt>> GetProductsPagedAsync(
        string? searchText = null,
        int? kategorieId = null,
        ProduktTyp? typ = null,
        int pageNumber = 1,
        int pageSize = 50);

    /// <summary>
    /// Navrati produkt podle ID.
    /// </summary>
    Task<Produkt?> GetProductByIdAsync(int id);

    /// <summary>
    /// Vytvorit novy produkt.
    /// </summary>
    Task<Produkt> CreateProductAsync(Produkt product);

    /// <summary>
    /// Aktualizovat produkt.
    /// </summary>
    Task UpdateProductAsync(Produkt product);

    /// <summary>
    /// Smazat produkt.
    /// </summary>
    Task DeleteProductAsync(int id);

    // === KATEGORIE ===

    /// <summary>
    /// Navrati seznam vsech kategorii.
    /// </summary>
    Task<List<Kategorie>> GetCategoriesAsync();

    /// <summary>
    /// Vytvorit novou kategorii.
    /// </summary>
    Task<Kategorie> CreateCategoryAsync(Kategorie category);

    /// <summary>
    /// Aktualizovat kategorii.
    /// </summary>
    Task UpdateCategoryAsync(Kategorie category);

    /// <summary>
    /// Smazat kategorii.
    /// </summary>
    Task DeleteCategoryAsync(int id);

    // === SKLADOVÉ POHYBY ===

    /// <summary>
    /// Aktualizovat zásoby produktu.
    /// </summary>
    Task UpdateStockAsync(int productId, decimal quantityChange);

    /// <summary>
    /// Získat historii skladových pohybů.
    /// </summary>
    Task<List<SkladovyPohyb>> GetMovementsAsync(int? produktId = null, DateTime? datumOd = null, DateTime? datumDo = null);

    /// <summary>
    /// Stránkovaná varianta GetMovementsAsync().
    /// </summary>
    Task<PagedResult<SkladovyPohyb>> GetMovementsPagedAsync(int pageNumber = 1, int pageSize = 50);

    /// <summary>
    /// Zaznamenat skladový pohyb.
    /// </summary>
    Task<SkladovyPohyb> CreateMovementAsync(SkladovyPohyb movement);

    // === STATISTICS ===

    /// <summary>
    /// Získat počet produktů.
    /// </summary>
    Task<int> GetProductCountAsync();

    /// <summary>
    /// Získat počet produktů na nízkých zásobách.
    /// </summary>
    Task<int> GetLowStockCountAsync();

    /// <summary>
    /// Získat celkovou hodnotu skladu.
    /// </summary>
    Task<decimal> GetTotalStockValueAsync();
}
