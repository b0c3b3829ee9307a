namespace GalmeRel.Core.Services;

/// <summary>
/// Generický výsledek stránkovaného dotazu.
/// </summary>
public class PagedResult<T>
{
    public List<T> Items { get; set; } = [];
    
    /// <summary>Celkový počet záznamů (před stránkováním)</summary>
    public int TotalCount { get; set; }
    
    /// <summary>Aktuální stránka (od 1)</summary>
    public int PageNumber { get; set; }
    
    /// <summary>Velikost stránky</summary>
    public int PageSize { get; set; }
    
    /// <summary>Celkový počet stránek</summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCount / PageSize) : 1;
}
