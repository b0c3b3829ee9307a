/*
 * Writes and reads audit rows through the shared context. LogAsync swallows any save failure and
 * detaches the pending AuditLog entries. Queries filter the date range in the database and the
 * search text in memory, and paging works on the full in-range list.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Data.Services;

public class EfAuditService : IAuditService
{
    private readonly AppDbContext _db;

    public EfAuditService(AppDbContext db)
    {
        _db = db;
    }

    public async Task LogAsync(string akce, string oblast, string popis, string? firma = null, int? relatedId = null)
    {
        try
        {
            // Datum uses local time, the same clock CleanupAsync uses for its cutoff.
            _db.AuditLog.Add(new AuditLog
            {
                Datum = DateTime.Now,
                Akce = akce,
                Oblast = oblast,
                Popis = popis,
                Firma = firma,
                RelatedId = relatedId
            });
            await _db.SaveChangesAsync();
        }
        catch
        {
            // Logování nesmí shodit aplikaci. Neuložený záznam se ale přestane sledovat, jinak by ho
            // sdílený kontext zkoušel uložit znovu s každým dalším uložením jiných služeb.
            foreach (var neulozeny in _db.ChangeTracker.Entries<AuditLog>().Where(e => e.State == EntityState.Added).ToList())
                neulozeny.State = EntityState.Detached;
        }
    }

    public async Task<List<AuditLog>> GetLogsAsync(string? searchText = null, DateTime? datumOd = null, DateTime? datumDo = null, int maxCount = 500)
    {
        // DatumOd/DatumDo filtrujeme v DB, fulltext zůstává lokální.
        var query = _db.AuditLog.AsQueryable();

        if (datumOd.HasValue)
            query = query.Where(l => l.Datum >= datumOd.Value);
        if (datumDo.HasValue)
            query = query.Where(l => l.Datum < datumDo.Value.AddDays(1));

        // Take runs before the text filter, so with maxCount 500 a search sees only the newest 500
        // rows in range and may return fewer.
        var logs = await query.OrderByDescending(l => l.Datum).Take(maxCount).ToListAsync();

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var st = searchText.Trim();
            logs = logs.Where(l =>
                SearchHelper.ContainsInsensitive(l.Akce, st) ||
                SearchHelper.ContainsInsensitive(l.Oblast, st) ||
                SearchHelper.ContainsInsensitive(l.Popis, st) ||
                SearchHelper.ContainsInsensitive(l.Firma, st)
            ).ToList();
        }

        return logs;
    }

    public async Task<PagedResult<AuditLog>> GetLogsPagedAsync(string? searchText = null, DateTime? datumOd = null, DateTime? datumDo = null, int pageNumber = 1, int pageSize = 50)
    {
        // int.MaxValue lifts the row cap so the text search covers every row in range before
        // PaginationHelper cuts out one page.
        var all = await GetLogsAsync(searchText, datumOd, datumDo, int.MaxValue);
        return PaginationHelper.ToPagedResult(all, pageNumber, pageSize);
    }

    public async Task CleanupAsync(int olderThanDays = 365)
    {
        var cutoff = DateTime.Now.AddDays(-olderThanDays);
        // Old rows are loaded into the context and deleted on save. For example, olderThanDays 365
        // removes rows dated more than 365 days before now.
        var old = await _db.AuditLog.Where(l => l.Datum < cutoff).ToListAsync();
        _db.AuditLog.RemoveRange(old);
        await _db.SaveChangesAsync();
    }
}
