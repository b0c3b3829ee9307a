/*
 * Implements ICompanyService for FirmaInfo company records, yet every member, from listing and
 * lookups by id, name or the current company to create, update and delete, throws
 * NotImplementedException naming GalmeRel.Data and reads or writes nothing.
 */
using GalmeRel.Core.Entities;

namespace GalmeRel.Core.Services
{
    /// <summary>
    /// Služba pro práci s informacemi o firmě
    /// </summary>
    public class CompanyService : ICompanyService
    {
        public Task<List<FirmaInfo>> GetAllAsync()
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }

        public Task<FirmaInfo?> GetByIdAsync(int id)
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }

        /// <summary>
        /// Like the other members, it is not async, so the exception is raised at the call itself,
        /// before any Task exists to await.
        /// </summary>
        public Task<FirmaInfo?> GetCurrentAsync()
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }

        public Task<FirmaInfo?> GetByNameAsync(string nazev)
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }

        public Task<FirmaInfo> CreateAsync(FirmaInfo company)
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }

        public Task UpdateAsync(FirmaInfo company)
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }

        public Task DeleteAsync(int id)
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }
    }
}
