using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Services;

/// <summary>
/// Služba pro správu licencí aplikace.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// Získat aktuální licenci z databáze.
    /// </summary>
    Task<LicenseInfo?> GetCurrentLicenseAsync();

    /// <summary>
    /// Aktivovat licenci ze souboru.
    /// </summary>
    Task<LicenseValidationResult> ActivateLicenseAsync(string licenseFileContent);

    /// <summary>
    /// Aktivovat zkušební licenci.
    /// </summary>
    Task<LicenseValidationResult> ActivateTrialAsync(int trialDays = 30);

    /// <summary>
    /// Validovat aktuální licenci.
    /// </summary>
    Task<LicenseValidationResult> ValidateCurrentLicenseAsync();

    /// <summary>
    /// Získat machine ID.
    /// </summary>
    string GetMachineId();

    /// <summary>
    /// Deaktivovat licenci.
    /// </summary>
    Task DeactivateLicenseAsync();
}
