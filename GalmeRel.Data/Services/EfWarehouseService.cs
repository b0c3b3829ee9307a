/*
 * Reads and writes warehouse data through one EF Core AppDbContext: stock items, products,
 * categories, stock movements and summary figures. Each write method loads or adds entities in the
 * shared context and commits with SaveChangesAsync, so anything else already tracked by that
 * context is saved with it. Product listing filters by active flag, category and type in the
 * database, then applies the text search in memory; the paged variants load the full list before
 * paging it. Creating a movement records it and changes the product's stock quantity in one save,
 * while UpdateStockAsync changes the quantity without any movement record.
 */
using GalmeRel.Core.Services;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Data.Services;

public class EfWarehouseService : IWarehouseService
{
    private readonly AppDbContext _db;

    public EfWarehouseService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<List<SkladZbozi>> GetItemsAsync(string? searchText)
    {
        IQueryable<SkladZbozi> query = _db.SkladZbozi.AsQueryable();
        
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var search = searchText.Trim();
            // This filter is translated to the database query, so how letter case is matched
            // depends on the provider and collation rather than on SearchHelper.
            query = query.Where(s => 
                (s.NazevZbozi != null && s.NazevZbozi.Contains(search)));
        }
        
        return await query.OrderBy(s => s.NazevZbozi).ToListAsync();
    }

    public async Task<SkladZbozi?> GetByIdAsync(int id)
    {
        // FindAsync returns an entity the context already tracks without querying, and null when
        // no row has this key.
        return await _db.SkladZbozi.FindAsync(id);
    }

    public async Task<List<SkladZbozi>> GetByInvoiceIdAsync(int invoiceId)
    {
        // Items linked to the invoice come back in key order, and the result is an empty list when
        // none match.
        return await _db.SkladZbozi
            .Where(s => s.FakturaVydanaId == invoiceId)
            .OrderBy(s => s.Id)
            .ToListAsync();
    }

    // Product methods
    public async Task<List<Produkt>> GetProductsAsync(string? searchText = null, int? kategorieId = null, ProduktTyp? typ = null)
    {
        // Inactive products are excluded here, so soft-deleted products never appear in listings,
        // counts or the paged variant.
        IQueryable<Produkt> query = _db.Produkty
            .Include(p => p.Kategorie)
            .Where(p => p.IsActive);

        if (kategorieId.HasValue)
        {
            query = query.Where(p => p.KategorieId == kategorieId.Value);
        }

        if (typ.HasValue)
        {
            query = query.Where(p => p.Typ == typ.Value);
        }

        var results = await query.OrderBy(p => p.Nazev).ToListAsync();

        // The text filter runs only after every product that passes the other filters has been
        // loaded. A product matches when its name, code or description passes
        // SearchHelper.ContainsInsensitive, and the name order from the query is kept.
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var search = searchText.Trim();
            results = results.Where(p =>
                SearchHelper.ContainsInsensitive(p.Nazev, search) ||
                SearchHelper.ContainsInsensitive(p.Kod, search) ||
                SearchHelper.ContainsInsensitive(p.Popis, search)).ToList();
        }

        return results;
    }

    public async Task<PagedResult<Produkt>> GetProductsPagedAsync(
        string? searchText = null, 
        int? kategorieId = null, 
        ProduktTyp? typ = null,
        int pageNumber = 1,
        int pageSize = 50)
    {
        // Paging is done in memory over the complete filtered list.
        var products = await GetProductsAsync(searchText, kategorieId, typ);
        return products.ToPagedResult(pageNumber, pageSize);
    }

    public async Task<Produkt?> GetProductByIdAsync(int id)
    {
        return await _db.Produkty
            .Include(p => p.Kategorie)
            .FirstOrDefaultAsync(p => p.Id == id);
    }

    public async Task<Produkt> CreateProductAsync(Produkt product)
    {
        _db.Produkty.Add(product);
        await _db.SaveChangesAsync();
        return product;
    }

    public async Task UpdateProductAsync(Produkt product)
    {
        // Only the fields listed below are copied onto the tracked entity; others, including Id,
        // keep their stored values. An unknown id returns silently without saving, and DatumUpravy
        // takes the server's local time.
        var existing = await _db.Produkty.FindAsync(product.Id);
        if (existing is null) return;
        
        existing.Nazev = product.Nazev;
        existing.Popis = product.Popis;
        existing.Kod = product.Kod;
        existing.Ean = product.Ean;
        existing.KategorieId = product.KategorieId;
        existing.DodavatelId = product.DodavatelId;
        existing.MjTyp = product.MjTyp;
        existing.CenaBezDph = product.CenaBezDph;
        existing.DphPr = product.DphPr;
        existing.CenaSDph = product.CenaSDph;
        existing.NakupniCena = product.NakupniCena;
        existing.SkladoveMnozstvi = product.SkladoveMnozstvi;
        existing.MinimalniMnozstvi = product.MinimalniMnozstvi;
        existing.Typ = product.Typ;
        existing.IsActive = product.IsActive;
        existing.Poznamka = product.Poznamka;
        existing.DatumUpravy = DateTime.Now;

        await _db.SaveChangesAsync();
    }

    public async Task DeleteProductAsync(int id)
    {
        // This is a soft delete: the row stays and GetProductByIdAsync, which has no IsActive
        // filter, still returns it.
        var product = await _db.Produkty.FindAsync(id);
        if (product is null) return;
        
        product.IsActive = false;
        await _db.SaveChangesAsync();
    }

    // Category methods
    public async Task<List<Kategorie>> GetCategoriesAsync()
    {
        return await _db.Kategorie.OrderBy(k => k.Nazev).ToListAsync();
    }

    public async Task<Kategorie> CreateCategoryAsync(Kategorie category)
    {
        _db.Kategorie.Add(category);
        await _db.SaveChangesAsync();
        return category;
    }

    public async Task UpdateCategoryAsync(Kategorie category)
    {
        var existing = await _db.Kategorie.FindAsync(category.Id);
        if (existing is null) return;
        
        existing.Nazev = category.Nazev;
        existing.Popis = category.Popis;
        
        await _db.SaveChangesAsync();
    }

    public async Task DeleteCategoryAsync(int id)
    {
        // Unlike products, a category row is actually removed, and an unknown id is ignored.
        var category = await _db.Kategorie.FindAsync(id);
        if (category is null) return;
        
        _db.Kategorie.Remove(category);
        await _db.SaveChangesAsync();
    }

    // Stock methods
    public async Task UpdateStockAsync(int productId, decimal quantityChange)
    {
        // The change is signed and added to the stored quantity, so 10 with a change of -3 becomes
        // 7. No movement record is written, and an unknown product is ignored.
        var product = await _db.Produkty.FindAsync(productId);
        if (product is null) return;
        
        product.SkladoveMnozstvi += quantityChange;

        await _db.SaveChangesAsync();
    }

    public async Task<List<SkladovyPohyb>> GetMovementsAsync(int? produktId = null, DateTime? datumOd = null, DateTime? datumDo = null)
    {
        var query = _db.SkladovePohyby
            .Include(m => m.Produkt)
            .AsQueryable();

        if (produktId.HasValue)
        {
            query = query.Where(m => m.ProduktId == produktId.Value);
        }

        if (datumOd.HasValue)
        {
            query = query.Where(m => m.Datum >= datumOd.Value);
        }

        if (datumDo.HasValue)
        {
            // The upper bound is pushed one day past datumDo and compared with <, so a midnight
            // datumDo takes in that whole day; a datumDo that already carries a time of day
            // reaches into a further day.
            query = query.Where(m => m.Datum < datumDo.Value.AddDays(1));
        }

        // Only the 500 newest matching movements are loaded; the paged variant below reads all of
        // them itself.
        return await query.OrderByDescending(m => m.Datum).Take(500).ToListAsync();
    }

    public async Task<PagedResult<SkladovyPohyb>> GetMovementsPagedAsync(int pageNumber = 1, int pageSize = 50)
    {
        // Each movement is loaded with its product before the list is paged.
        var movements = await _db.SkladovePohyby.Include(m => m.Produkt).OrderByDescending(m => m.Datum).ToListAsync();
        return movements.ToPagedResult(pageNumber, pageSize);
    }

    public async Task<SkladovyPohyb> CreateMovementAsync(SkladovyPohyb movement)
    {
        // The movement is added before the product lookup, and the single SaveChangesAsync below
        // commits both. If no product has this ProduktId, the movement is still saved and no stock
        // changes.
        _db.SkladovePohyby.Add(movement);
        
        // Update product stock
        var product = await _db.Produkty.FindAsync(movement.ProduktId);
        if (product is not null)
        {
            // Only an exact match with this string adds stock, and any other type value subtracts.
            // For example, with stock 20 and Mnozstvi 5, "Příjem" gives 25 and any other type
            // gives 15.
            if (movement.TypPohybu == "Příjem")
            {
                product.SkladoveMnozstvi += movement.Mnozstvi;
            }
            else
            {
                product.SkladoveMnozstvi -= movement.Mnozstvi;
            }
        }

        await _db.SaveChangesAsync();
        return movement;
    }

    // Statistics
    public async Task<int> GetProductCountAsync()
    {
        return await _db.Produkty.CountAsync(p => p.IsActive);
    }

    public async Task<int> GetLowStockCountAsync()
    {
        // Only active products of type Zbozi with a positive minimum are counted. With a minimum
        // of 5, a stock of 4 counts and a stock of 5 does not; a minimum of 0 never counts.
        return await _db.Produkty
            .CountAsync(p => p.IsActive && p.Typ == ProduktTyp.Zbozi && p.MinimalniMnozstvi > 0 && p.SkladoveMnozstvi < p.MinimalniMnozstvi);
    }

    public async Task<decimal> GetTotalStockValueAsync()
    {
        // Only the quantity and purchase price columns are read, and the products are summed in
        // memory. A quantity of 3 at a price of 100 adds 300, a negative quantity lowers the
        // total, and an empty set yields 0.
        var products = await _db.Produkty
            .Where(p => p.IsActive && p.Typ == ProduktTyp.Zbozi)
            .Select(p => new { p.SkladoveMnozstvi, p.NakupniCena })
            .ToListAsync();

        return products.Sum(p => p.SkladoveMnozstvi * p.NakupniCena);
    }
}
