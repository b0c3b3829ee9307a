namespace GalmeRel.Core.Services;

/// <summary>
/// Service pro ČNB kurzy cizích měn.
/// </summary>
public interface ICnbRateService
{
    /// <summary>
    /// Vrací kurz pro dané datum a měnu, nebo chybovou zprávu.
    /// </summary>
    Task<(CnbKurz? Kurz, string? Error)> GetRateAsync(string mena, DateTime den, CancellationToken ct = default);
}
