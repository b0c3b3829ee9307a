using GalmeRel.Core.Models;

namespace GalmeRel.Core.Services;

/// <summary>
/// Služba pro zálohování databáze.
/// </summary>
public interface IBackupService
{
    /// <summary>
    /// Vytvoří zálohu databáze.
    /// </summary>
    /// <param name="reason">Důvod zálohy.</param>
    /// <returns>Cesta k záložnímu souboru.</returns>
    Task<string> CreateBackupAsync(string reason = "manual", CancellationToken ct = default);

    /// <summary>
    /// Seznam všech záloh.
    /// </summary>
    Task<List<BackupInfo>> ListBackupsAsync();

    /// <summary>
    /// Obnoví databázi ze zálohy.
    /// </summary>
    Task<bool> RestoreAsync(string backupPath, CancellationToken ct = default);

    /// <summary>
    /// Smaže zálohu.
    /// </summary>
    Task DeleteAsync(string backupPath);

    /// <summary>
    /// Vytvoří automatickou zálohu, je-li potřeba.
    /// </summary>
    Task EnsureAutoBackupAsync();

    /// <summary>
    /// Rotace - ponechá N nejnovějších záloh, ostatní smaže.
    /// </summary>
    Task ApplyRotationAsync(int keepCount = 10);
}
