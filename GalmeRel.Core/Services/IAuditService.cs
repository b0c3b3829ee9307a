using GalmeRel.Core.Entities;

namespace GalmeRel.Core.Services;

/// <summary>
/// Audit log of user actions; firma and relatedId are optional context for each entry.
/// </summary>
public interface IAuditService
{
    /// <summary>
    /// Zaznamená audit událost.
    /// </summary>
    Task LogAsync(string akce, string oblast, string popis, string? firma = null, int? relatedId = null);

    /// <summary>
    /// Vrátí logy s filtry.
    /// </summary>
    Task<List<AuditLog>> GetLogsAsync(
        string? searchText = null,
        DateTime? datumOd = null,
        DateTime? datumDo = null,
        int maxCount = 500);

    /// <summary>
    /// Stránkovaná varianta GetLogsAsync().
    /// </summary>
    Task<PagedResult<AuditLog>> GetLogsPagedAsync(
        string? searchText = null,
        DateTime? datumOd = null,
        DateTime? datumDo = null,
        int pageNumber = 1,
        int pageSize = 50);

    /// <summary>
    /// Smaže staré záznamy.
    /// </summary>
    Task CleanupAsync(int olderThanDays = 365);
}
