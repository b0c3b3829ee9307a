/*
 * Implements IAddressBookService for Adresar address records, but every member, whether search,
 * paging, lookup, create, update, delete or next id, throws NotImplementedException with a message
 * naming GalmeRel.Data and touches no storage.
 */
using GalmeRel.Core.Entities;

namespace GalmeRel.Core.Services
{
    /// <summary>
    /// Služba pro práci s adresou klientů
    /// </summary>
    public class AddressBookService : IAddressBookService
    {
        /// <summary>
        /// None of these methods is async, so the exception is thrown at the call itself and not
        /// stored in a returned Task, and awaiting the call does not delay it.
        /// </summary>
        public Task<List<Adresar>> SearchAsync(string? searchText)
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }

        public Task<PagedResult<Adresar>> SearchPagedAsync(string? searchText, int pageNumber = 1, int pageSize = 50)
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }

        public Task<Adresar?> GetByIdAsync(int id)
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }

        public Task<Adresar> CreateAsync(Adresar address)
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }

        public Task UpdateAsync(Adresar address)
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }

        public Task DeleteAsync(int id)
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }

        public Task<int> GetNextIdAsync()
        {
            throw new NotImplementedException("Implementace bude v GalmeRel.Data.");
        }
    }
}
