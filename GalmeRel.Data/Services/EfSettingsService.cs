/*
 * Reads and writes the settings row and the VAT rate list through the EF Core context. The first
 * read creates the settings with defaults, and updates either add the object or copy its values
 * onto the tracked row. The VAT list is synchronized with one save.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Data.Services;

public class EfSettingsService : ISettingsService
{
    private readonly AppDbContext _db;
    public EfSettingsService(AppDbContext db) => _db = db;

    public async Task<Nastaveni> GetSettingsAsync()
    {
        // With no row yet, a default row with 14 days, unit "ks" and rate 21 is inserted and
        // saved, so later calls get that row.
        var settings = await _db.Nastaveni.FirstOrDefaultAsync();
        if (settings == null)
        {
            settings = new Nastaveni
            {
                DnuSplatnosti = 14,
                MernaJednotka = "ks",
                Dph1 = 21
            };
            _db.Nastaveni.Add(settings);
            await _db.SaveChangesAsync();
        }

        return settings;
    }

    public async Task UpdateSettingsAsync(Nastaveni settings)
    {
        // When no row has this Id, the passed object itself is added and becomes tracked.
        var existing = await _db.Nastaveni.FindAsync(settings.Id);
        if (existing == null)
        {
            _db.Nastaveni.Add(settings);
        }
        else
        {
            // SetValues copies the scalar values onto the tracked entity, so only properties that
            // differ are marked modified.
            _db.Entry(existing).CurrentValues.SetValues(settings);
        }

        await _db.SaveChangesAsync();
    }

    public async Task<List<DphSazba>> GetVatRatesAsync()
    {
        return await _db.DphSazby.OrderBy(d => d.Sazba).ToListAsync();
    }

    public async Task UpdateVatRatesAsync(List<DphSazba> rates)
    {
        // Remove rates no longer present, add new ones, update the rest
        var existing = await _db.DphSazby.ToListAsync();
        var existingIds = existing.Select(e => e.Id).ToHashSet();
        // Id 0 marks a new rate; with existing ids {1, 2} and incoming {1, 0}, rate 2 is deleted,
        // 1 is updated and the new one is added.
        var incomingIds = rates.Where(r => r.Id != 0).Select(r => r.Id).ToHashSet();

        var toDelete = existing.Where(e => !incomingIds.Contains(e.Id)).ToList();
        _db.DphSazby.RemoveRange(toDelete);

        foreach (var rate in rates)
        {
            // A non-zero Id that is not in the table is added as well, keeping its given Id.
            if (rate.Id == 0 || !existingIds.Contains(rate.Id))
            {
                _db.DphSazby.Add(rate);
            }
            else
            {
                var e = existing.First(x => x.Id == rate.Id);
                e.Sazba = rate.Sazba;
                e.Popis = rate.Popis;
                e.IsDefault = rate.IsDefault;
                e.IsActive = rate.IsActive;
            }
        }

        await _db.SaveChangesAsync();
    }
}
