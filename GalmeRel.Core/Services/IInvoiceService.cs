using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Services;

/// <summary>
/// Issued and received invoices are handled side by side, each with its own get, create, update and
/// delete methods.
/// </summary>
public interface IInvoiceService
{
    // === FAKTURY VYDANÉ ===

    /// <summary>
    /// Načte faktury vydané s filtrací.
    /// </summary>
    Task<List<FakturaVydana>> GetIssuedInvoicesAsync(InvoiceFilter filter);

    /// <summary>
    /// Načte faktury přijaté s filtrací.
    /// </summary>
    Task<List<FakturaPrijata>> GetReceivedInvoicesAsync(InvoiceFilter filter);

    /// <summary>
    /// Stránkovaná varianta GetIssuedInvoicesAsync().
    /// </summary>
    Task<PagedResult<FakturaVydana>> GetIssuedInvoicesPagedAsync(InvoiceFilter filter);

    /// <summary>
    /// Stránkovaná varianta GetReceivedInvoicesAsync().
    /// </summary>
    Task<PagedResult<FakturaPrijata>> GetReceivedInvoicesPagedAsync(InvoiceFilter filter);

    /// <summary>
    /// Vrací jeden vydaný doklad.
    /// </summary>
    Task<FakturaVydana?> GetIssuedInvoiceByIdAsync(int id);

    /// <summary>
    /// Vrací jeden přijatý doklad.
    /// </summary>
    Task<FakturaPrijata?> GetReceivedInvoiceByIdAsync(int id);

    /// <summary>
    /// Vrací nejvyšší rok ve fakturách vydaných.
    /// </summary>
    Task<int?> GetLatestIssuedYearAsync();

    /// <summary>
    /// Vrací příští číslo faktury bez jeho navýšení.
    /// </summary>
    Task<string> PeekNextInvoiceNumberAsync(int? firmaInfoId);

    /// <summary>
    /// Vytvořit novou vystavenou fakturu.
    /// </summary>
    Task<FakturaVydana> CreateIssuedInvoiceAsync(FakturaVydana invoice);

    /// <summary>
    /// Vytvořit novou vystavenou fakturu s přidělením dalšího čísla.
    /// </summary>
    Task<FakturaVydana> CreateIssuedInvoiceWithNextNumberAsync(FakturaVydana invoice);

    /// <summary>
    /// Vytvořit novou přijatou fakturu.
    /// </summary>
    Task<FakturaPrijata> CreateReceivedInvoiceAsync(FakturaPrijata invoice);

    /// <summary>
    /// Aktualizovat vystavenou fakturu.
    /// </summary>
    Task UpdateIssuedInvoiceAsync(FakturaVydana invoice);

    /// <summary>
    /// Aktualizovat přijatou fakturu.
    /// </summary>
    Task UpdateReceivedInvoiceAsync(FakturaPrijata invoice);

    /// <summary>
    /// Smazat vystavenou fakturu.
    /// </summary>
    Task DeleteIssuedInvoiceAsync(int id);

    /// <summary>
    /// Stornuje vystavenou fakturu.
    /// </summary>
    Task CancelIssuedInvoiceAsync(int id);

    /// <summary>
    /// Smazat přijatou fakturu.
    /// </summary>
    Task DeleteReceivedInvoiceAsync(int id);

    /// <summary>
    /// Kopie vystavené faktury.
    /// </summary>
    Task<FakturaVydana> CopyIssuedInvoiceAsync(int sourceId);
}
