namespace GalmeRel.Core.Services;

/// <summary>
/// Vyhledání firmy podle IČO v registru ARES.
/// </summary>
public interface IAresLookupService
{
    /// <summary>
    /// Lookup firmy podle IČO; returns (info, error).
    /// </summary>
    Task<(AresCompanyInfo? Info, string? Error)> LookupAsync(string ico, CancellationToken ct = default);

    /// <summary>
    /// Validace IČO.
    /// </summary>
    bool IsValidIco(string ico);
}
