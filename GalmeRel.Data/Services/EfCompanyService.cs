/*
 * Stores and reads the billing companies (FirmaInfo) through AppDbContext, and every write is
 * saved at once. Lookups by id or name return null when nothing matches. Update and delete
 * silently do nothing for an unknown id.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Data.Services;

public class EfCompanyService : ICompanyService
{
    private readonly AppDbContext _db;

    public EfCompanyService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<List<FirmaInfo>> GetAllAsync()
    {
        return await _db.FirmaInfo.OrderBy(f => f.Nazev).ToListAsync();
    }

    public async Task<FirmaInfo?> GetByIdAsync(int id)
    {
        return await _db.FirmaInfo.FindAsync(id);
    }

    /// <summary>
    /// Firma nemá příznak aktivní; aktuální je ta nejdříve založená, bez firem null.
    /// </summary>
    public async Task<FirmaInfo?> GetCurrentAsync()
    {
        // "Current" means the lowest Id, which is the first company created.
        return await _db.FirmaInfo.OrderBy(f => f.Id).FirstOrDefaultAsync();
    }

    public async Task<FirmaInfo?> GetByNameAsync(string nazev)
    {
        // Exact name match. With duplicate names, any one of them may be returned, since no order
        // is applied.
        return await _db.FirmaInfo.FirstOrDefaultAsync(f => f.Nazev == nazev);
    }

    public async Task<FirmaInfo> CreateAsync(FirmaInfo company)
    {
        _db.FirmaInfo.Add(company);
        await _db.SaveChangesAsync();
        return company;
    }

    public async Task UpdateAsync(FirmaInfo company)
    {
        var existing = await _db.FirmaInfo.FindAsync(company.Id);
        if (existing is null) return;

        // Copies the scalar values of the detached object onto the tracked row found by Id, so the
        // caller's instance is never attached to the context.
        _db.Entry(existing).CurrentValues.SetValues(company);
        await _db.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        var entity = await _db.FirmaInfo.FindAsync(id);
        if (entity is not null)
        {
            _db.FirmaInfo.Remove(entity);
            await _db.SaveChangesAsync();
        }
    }
}
