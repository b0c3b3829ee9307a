namespace GalmeRel.Core.Services;

/// <summary>
/// Pomocná extension metoda pro stránkování List<T> v paměti.
/// </summary>
public static class PaginationHelper
{
    /// <summary>
    /// Stránkuje seznam v paměti a vrací PagedResult.
    /// </summary>
    public static PagedResult<T> ToPagedResult<T>(this List<T> source, int pageNumber, int pageSize)
    {
        var totalCount = source.Count;
        // pageNumber is assumed to be ≥ 1. Values of 0 or less make Skip negative, which LINQ
        // treats as 0, so the first page is returned while the original pageNumber is still
        // reported.
        var items = source
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToList();
        
        return new PagedResult<T>
        {
            Items = items,
            TotalCount = totalCount,
            PageNumber = pageNumber,
            PageSize = pageSize
        };
    }
}
