using GalmeRel.Core.Entities;

namespace GalmeRel.Core.Services;

/// <summary>
/// Služba pro správu adresáře kontaktů.
/// </summary>
public interface IAddressBookService
{
    /// <summary>
    /// Vyhledávání v adresáři.
    /// </summary>
    Task<List<Adresar>> SearchAsync(string? searchText);

    /// <summary>
    /// Stránkovaná varianta SearchAsync().
    /// </summary>
    Task<PagedResult<Adresar>> SearchPagedAsync(string? searchText, int pageNumber = 1, int pageSize = 50);

    /// <summary>
    /// Najít kontakt podle ID.
    /// </summary>
    Task<Adresar?> GetByIdAsync(int id);

    /// <summary>
    /// Vytvořit nový kontakt.
    /// </summary>
    Task<Adresar> CreateAsync(Adresar address);

    /// <summary>
    /// Aktualizovat existující kontakt.
    /// </summary>
    Task UpdateAsync(Adresar address);

    /// <summary>
    /// Smazat kontakt.
    /// </summary>
    Task DeleteAsync(int id);

    /// <summary>
    /// Vrátí další volné ID kontaktu.
    /// </summary>
    Task<int> GetNextIdAsync();
}
