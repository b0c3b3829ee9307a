using GalmeRel.Core.Models;

namespace GalmeRel.Core.Services;

/// <summary>
/// Online licence.
/// </summary>
public interface IOnlineLicenseService
{
    /// <summary>
    /// Online aktivace licence.
    /// </summary>
    Task<OnlineActivationResult> ActivateOnlineAsync(string email, string machineId);

    /// <summary>
    /// Pocet vydanych faktur v aktualnim roce.
    /// </summary>
    Task<int> GetIssuedInvoiceCountThisYearAsync();

    /// <summary>
    /// Limit pro bezplatnou verzi.
    /// </summary>
    int FreeTierLimit { get; }

    /// <summary>
    /// Zda je licence platna.
    /// </summary>
    Task<bool> HasValidLicenseAsync();
}
