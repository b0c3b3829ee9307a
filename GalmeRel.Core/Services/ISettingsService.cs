using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Services;

/// <summary>
/// VAT rates are stored and replaced as a list, separately from the main Nastaveni object.
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// Returns aktualni aplikacni nastaveni.
    /// </summary>
    Task<Nastaveni> GetSettingsAsync();

    /// <summary>
    /// Aktualizuje aplikacni nastaveni.
    /// </summary>
    Task UpdateSettingsAsync(Nastaveni settings);

    /// <summary>
    /// Returns vsechny DPH sazby.
    /// </summary>
    Task<List<DphSazba>> GetVatRatesAsync();

    /// <summary>
    /// Aktualizuje sazby DPH.
    /// </summary>
    Task UpdateVatRatesAsync(List<DphSazba> rates);
}
