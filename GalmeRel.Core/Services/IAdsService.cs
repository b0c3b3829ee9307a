using GalmeRel.Core.Entities;

namespace GalmeRel.Core.Services;

/// <summary>
/// Klient reklamní služby.
/// </summary>
public interface IAdsService
{
    /// <summary>
    /// Vrati aktualni Ad payload.
    /// </summary>
    Task<AdsPayload> GetActiveAsync();

    /// <summary>
    /// Zaznamena klik na reklamu.
    /// </summary>
    Task ReportClickAsync(int adId);
}
