namespace GalmeRel.Core.Services;

/// <summary>
/// Kontrola a stahovani aktualizaci aplikace.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Zjisti informace o dostupne aktualizaci.
    /// </summary>
    Task<UpdateInfo?> CheckForUpdateAsync();

    /// <summary>
    /// Stahne instalator aktualizace.
    /// </summary>
    /// <param name="info">Update info z CheckForUpdateAsync.</param>
    /// <param name="progressCallback">Prubeh stahovani 0-100 (null = bez progress).</param>
    Task<string?> DownloadUpdateAsync(UpdateInfo info, Action<int>? progressCallback = null);

    /// <summary>
    /// Aktualni verze aplikace.
    /// </summary>
    string CurrentVersion { get; }

    /// <summary>
    /// Vraci true pokud info.Version > CurrentVersion.
    /// </summary>
    bool IsNewerVersion(UpdateInfo info);
}
