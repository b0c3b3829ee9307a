/*
 * Contract for listing, finding, creating, updating and deleting FirmaInfo records; the three
 * lookups may return null.
 */
using GalmeRel.Core.Entities;

namespace GalmeRel.Core.Services;

/// <summary>
/// Služba pro správu údajů firmy.
/// </summary>
public interface ICompanyService
{
    Task<List<FirmaInfo>> GetAllAsync();
    Task<FirmaInfo?> GetByIdAsync(int id);
    Task<FirmaInfo?> GetCurrentAsync();
    Task<FirmaInfo?> GetByNameAsync(string nazev);
    Task<FirmaInfo> CreateAsync(FirmaInfo company);
    Task UpdateAsync(FirmaInfo company);
    Task DeleteAsync(int id);
}
