namespace GalmeRel.Core.Services;

/// <summary>
/// Abstrakce pro spuštění obnovy licence.
/// </summary>
public interface ILicenseRefreshService
{
    /// <summary>
    /// Obnoví licenci.
    /// </summary>
    Task RefreshAsync();
}
