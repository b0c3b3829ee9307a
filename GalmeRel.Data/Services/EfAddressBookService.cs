/*
 * Reads and writes address-book entries through the shared context. Searching loads the whole
 * table ordered by Nazev and filters it in memory, and the paged search slices that filtered list.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Data.Services;

public class EfAddressBookService : IAddressBookService
{
    private readonly AppDbContext _db;

    public EfAddressBookService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<List<Adresar>> SearchAsync(string? searchText)
    {
        // Filtering happens in memory after all rows load, so SearchHelper's matching decides hits
        // and results keep the Nazev order.
        var all = await _db.Adresar.OrderBy(a => a.Nazev).ToListAsync();

        if (string.IsNullOrWhiteSpace(searchText))
            return all;

        var st = searchText.Trim();
        return all.Where(a =>
            SearchHelper.ContainsInsensitive(a.Nazev, st) ||
            SearchHelper.ContainsInsensitive(a.Ico, st) ||
            SearchHelper.ContainsInsensitive(a.Mesto, st) ||
            SearchHelper.ContainsInsensitive(a.Dic, st) ||
            SearchHelper.ContainsInsensitive(a.Email, st)
        ).ToList();
    }

    public async Task<PagedResult<Adresar>> SearchPagedAsync(string? searchText, int pageNumber = 1, int pageSize = 50)
    {
        var all = await SearchAsync(searchText);
        return PaginationHelper.ToPagedResult(all, pageNumber, pageSize);
    }

    public async Task<Adresar?> GetByIdAsync(int id)
    {
        return await _db.Adresar.FindAsync(id);
    }

    public async Task<Adresar> CreateAsync(Adresar address)
    {
        _db.Adresar.Add(address);
        await _db.SaveChangesAsync();
        return address;
    }

    public async Task UpdateAsync(Adresar address)
    {
        var existing = await _db.Adresar.FindAsync(address.Id);
        // An unknown Id returns silently with nothing saved.
        if (existing is null) return;

        // SetValues copies the passed object's values onto the tracked entity, marking modified
        // only the properties whose values differ.
        _db.Entry(existing).CurrentValues.SetValues(address);
        await _db.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        var entity = await _db.Adresar.FindAsync(id);
        if (entity is not null)
        {
            _db.Adresar.Remove(entity);
            await _db.SaveChangesAsync();
        }
    }

    public async Task<int> GetNextIdAsync()
    {
        var hasAny = await _db.Adresar.AnyAsync();
        // MaxAsync throws on an empty table, hence the AnyAsync check. For example, ids 3 and 7
        // give 8, and an empty table gives 1.
        var maxId = hasAny ? await _db.Adresar.MaxAsync(a => a.Id) : 0;
        return maxId + 1;
    }
}
