using GalmeRel.Core.Models;

namespace GalmeRel.Core.Services;

/// <summary>
/// Služba pro sledování limitů obratu pro DPH.
/// </summary>
public interface IVatMonitorService
{
    /// <summary>
    /// Vypočítá roční obrat pro firmu.
    /// </summary>
    Task<VatMonitorResult> CalculateYearTurnoverAsync(int firmaInfoId);
}
