/*
 * Satisfies IWarehouseService with members that each hand off to the private Throw helper, so no
 * warehouse query or update runs in this class. Because Throw raises NotImplementedException
 * before any Task exists, callers get the exception at the call itself, not when awaiting. No
 * state is kept, and no call order matters.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Services;

public class WarehouseService : IWarehouseService
{
    /// <summary>
    /// Every member throws NotImplementedException synchronously when called, before any Task
    /// exists.
    /// </summary>
    private static Task<T> Throw<T>() => throw new NotImplementedException("Implementace v GalmeRel.Data.");

    /// <summary>
    /// The search text, ids and filter arguments are never read, so null or empty values change
    /// nothing.
    /// </summary>
    public Task<List<SkladZbozi>> GetItemsAsync(string? searchText) => Throw<List<SkladZbozi>>();
    public Task<SkladZbozi?> GetByIdAsync(int id) => Throw<SkladZbozi?>();
    public Task<List<SkladZbozi>> GetByInvoiceIdAsync(int invoiceId) => Throw<List<SkladZbozi>>();
    public Task<List<Produkt>> GetProductsAsync(string? searchText = null, int? kategorieId = null, ProduktTyp? typ = null) => Throw<List<Produkt>>();
    /// <summary>
    /// The paging defaults of page 1 and size 50 exist only in the signature, and no page range is
    /// checked.
    /// </summary>
    public Task<PagedResult<Produkt>> GetProductsPagedAsync(string? searchText = null, int? kategorieId = null, ProduktTyp? typ = null, int pageNumber = 1, int pageSize = 50) => Throw<PagedResult<Produkt>>();
    public Task<Produkt?> GetProductByIdAsync(int id) => Throw<Produkt?>();
    public Task<Produkt> CreateProductAsync(Produkt product) => Throw<Produkt>();
    /// <summary>
    /// Throw&lt;Task&gt; never returns, so the Task type argument only satisfies the signature.
    /// </summary>
    public Task UpdateProductAsync(Produkt product) => Throw<Task>();
    public Task DeleteProductAsync(int id) => Throw<Task>();
    public Task<List<Kategorie>> GetCategoriesAsync() => Throw<List<Kategorie>>();
    public Task<Kategorie> CreateCategoryAsync(Kategorie category) => Throw<Kategorie>();
    public Task UpdateCategoryAsync(Kategorie category) => Throw<Task>();
    public Task DeleteCategoryAsync(int id) => Throw<Task>();
    /// <summary>
    /// The stock is not touched, so a positive or negative quantityChange has no effect before the
    /// exception.
    /// </summary>
    public Task UpdateStockAsync(int productId, decimal quantityChange) => Throw<Task>();
    public Task<List<SkladovyPohyb>> GetMovementsAsync(int? produktId = null, DateTime? datumOd = null, DateTime? datumDo = null) => Throw<List<SkladovyPohyb>>();
    public Task<PagedResult<SkladovyPohyb>> GetMovementsPagedAsync(int pageNumber = 1, int pageSize = 50) => Throw<PagedResult<SkladovyPohyb>>();
    public Task<SkladovyPohyb> CreateMovementAsync(SkladovyPohyb movement) => Throw<SkladovyPohyb>();
    /// <summary>
    /// The count and value methods give no zero fallback and throw like the rest, so a dashboard
    /// that reads them must handle the exception.
    /// </summary>
    public Task<int> GetProductCountAsync() => Throw<int>();
    public Task<int> GetLowStockCountAsync() => Throw<int>();
    public Task<decimal> GetTotalStockValueAsync() => Throw<decimal>();
}
