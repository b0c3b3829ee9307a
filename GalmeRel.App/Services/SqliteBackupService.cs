/*
 * Backs up the live SQLite database into timestamped ZIP archives in the backups folder, and
 * lists, deletes, rotates and restores them. A backup copies the database through the SQLite
 * backup API into a temporary file, zips it under a temporary name, renames it into place and then
 * runs rotation. A restore extracts and integrity-checks the archive, takes a pre-restore backup,
 * releases connections and copies the file over the live database. ListBackupsAsync returns the
 * newest backup first, which EnsureAutoBackupAsync relies on.
 */
using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.Data;

namespace GalmeRel.App.Services;

/// <summary>
/// IBackupService — GalmeRel.db -> ZIP ve složce Backups. Snapshot přes
/// sqlite3_backup, archiv se zapíše do dočasného souboru a pak přejmenuje.
/// Obnovení ověřuje zálohu přes PRAGMA integrity_check.
/// </summary>
public class SqliteBackupService : IBackupService
{
    private const string BackupFilePrefix = "zaucto-backup-";
    private const string EntryName = "GalmeRel.db";
    private const int DefaultRotationKeep = 10;
    private const int AutoBackupIntervalHours = 24;

    private readonly IServiceProvider _services;

    public SqliteBackupService(IServiceProvider services)
    {
        _services = services;
    }

    public async Task<string> CreateBackupAsync(string reason = "manual", CancellationToken ct = default)
    {
        var liveDbPath = UserDataPaths.MainDb;
        if (!File.Exists(liveDbPath))
            throw new InvalidOperationException("Hlavní DB neexistuje: " + liveDbPath);

        // Sanitize reason (letters/digits/-/_, 1-32 chars) — bez separátorů cest nebo CRLF
        var safeReason = SanitizeReason(reason);

        // The stamp has one-second resolution, so two backups with the same reason in the same
        // second get the same name, and the later one replaces the earlier.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
        var fileName = $"{BackupFilePrefix}{stamp}-{safeReason}.zip";
        var dest = Path.Combine(UserDataPaths.BackupsDir, fileName);

        // Both temporary files sit next to the final archive, so the final step is a rename within
        // one folder, and a failure leaves nothing under the final name.
        var snapshotPath = dest + ".db.tmp";
        var tempPath = dest + ".tmp";
        try
        {
            // Konzistentní snapshot živé DB (sqlite3_backup)
            await Task.Run(() => TakeSnapshot(liveDbPath, snapshotPath), ct);
            using (var zip = ZipFile.Open(tempPath, ZipArchiveMode.Create))
                zip.CreateEntryFromFile(snapshotPath, EntryName, CompressionLevel.Optimal);
            if (File.Exists(dest))
                File.Delete(dest); // Přemazat soubor se stejným časovým razítkem

            File.Move(tempPath, dest); // Finální přejmenování
        }
        catch
        {
            // On failure only the half-written archive is removed before rethrowing; the snapshot
            // is removed in the finally block on every path.
            if (File.Exists(tempPath)) { try { File.Delete(tempPath); } catch { } }
            throw;
        }
        finally
        {
            if (File.Exists(snapshotPath)) { try { File.Delete(snapshotPath); } catch { } }
        }

        // Rotace — vždy pouze backupy vlastní aplikace
        await ApplyRotationAsync(DefaultRotationKeep);

        return dest;
    }

    public Task<List<BackupInfo>> ListBackupsAsync()
    {
        var dir = UserDataPaths.BackupsDir;
        // A missing folder means there are no backups yet, not an error. CreatedAt below comes
        // from the file's last write time, not from the stamp in its name.
        if (!Directory.Exists(dir))
            return Task.FromResult(new List<BackupInfo>());

        // Seznam backupů — pouze soubory zaucto-backup-*.zip, nové první
        var info = new DirectoryInfo(dir)
            .GetFiles($"{BackupFilePrefix}*.zip")
            .OrderByDescending(f => f.LastWriteTime)
            .Select(f => new BackupInfo
            {
                Path = f.FullName,
                FileName = f.Name,
                CreatedAt = f.LastWriteTime,
                SizeBytes = f.Length,
                Reason = ExtractReason(f.Name)
            })
            .ToList();

        return Task.FromResult(info);
    }

    public async Task<bool> RestoreAsync(string backupPath, CancellationToken ct = default)
    {
        if (!File.Exists(backupPath))
            throw new FileNotFoundException("Záloha neexistuje", backupPath);

        var liveDbPath = UserDataPaths.MainDb;
        var tempExtract = liveDbPath + ".restore.tmp";

        try
        {
            // The archive is extracted to a temporary file beside the live database, and the live
            // file is not touched until that copy passes the integrity check.
            using (var zip = ZipFile.OpenRead(backupPath))
            {
                // Primárně standardní jméno v archivu, jinak první soubor .db
                var entry = zip.GetEntry(EntryName)
                            ?? zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                            ?? throw new InvalidDataException("Záloha neobsahuje .db soubor.");
                entry.ExtractToFile(tempExtract, overwrite: true);
            }

            // Ověřit PRAGMA integrity_check před obnovením
            VerifyIntegrity(tempExtract);

            // Pojistná kopie aktuální DB před obnovením
            await CreateBackupAsync("pre-restore", ct);

            // Uvolnit aktivní připojení a SQLite zámky
            await ReleaseConnectionsAsync();

            // Obnovit živou DB přes sqlite3_backup
            OverwriteWithCopy(tempExtract, liveDbPath);
            // This point is reached only after a successful copy. Any earlier exception is
            // rethrown after the temporary file is deleted, so the method returns true or throws,
            // never false.
            File.Delete(tempExtract);
        }
        catch
        {
            if (File.Exists(tempExtract)) { try { File.Delete(tempExtract); } catch { } }
            throw;
        }

        return true;
    }

    public Task DeleteAsync(string backupPath)
    {
        if (File.Exists(backupPath))
            File.Delete(backupPath);
        return Task.CompletedTask;
    }

    public async Task EnsureAutoBackupAsync()
    {
        try
        {
            // The list is newest first, so the first entry is the latest backup of any reason. For
            // example, a backup written 20 hours ago skips this run, while one from 25 hours ago
            // triggers a new auto backup.
            var backups = await ListBackupsAsync();
            var last = backups.FirstOrDefault();
            if (last != null && last.CreatedAt > DateTime.Now.AddHours(-AutoBackupIntervalHours))
                return; // Neni dosažen časový interval od poslední zálohy
            await CreateBackupAsync("auto");
        }
        catch (Exception ex)
        {
            // Failures are handed to ChybovyLog.Zapsat and not rethrown, so a failed automatic
            // backup does not reach the caller.
            ChybovyLog.Zapsat("Automatická záloha", ex);
        }
    }

    public async Task ApplyRotationAsync(int keepCount = DefaultRotationKeep)
    {
        var backups = await ListBackupsAsync();
        if (backups.Count == 0)
            return;
        // BackupRetentionPolicy.SelectKeep decides, for today's date, which backups survive; paths
        // are compared ignoring case.
        var keep = new HashSet<string>(BackupRetentionPolicy.SelectKeep(backups, DateTime.Today).Select(b => b.Path),
            StringComparer.OrdinalIgnoreCase);
        foreach (var b in backups)
        {
            if (keep.Contains(b.Path))
                continue;
            // A file that cannot be deleted, for example one still open, is skipped and considered
            // again on the next rotation.
            try { File.Delete(b.Path); } catch { }
        }
    }

    private static void TakeSnapshot(string source, string destination)
    {
        if (File.Exists(destination))
            File.Delete(destination);
        // Pooling is off so both file handles close when the connections are disposed, which lets
        // the caller delete the snapshot right away; the source is opened read-only.
        var srcCs = new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
        var dstCs = new SqliteConnectionStringBuilder { DataSource = destination, Pooling = false }.ToString();
        using (var src = new SqliteConnection(srcCs))
        using (var dst = new SqliteConnection(dstCs))
        {
            src.Open();
            dst.Open();
            src.BackupDatabase(dst);
        }
    }

    private static void VerifyIntegrity(string file)
    {
        var cs = new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
        string? result;
        try
        {
            using var conn = new SqliteConnection(cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA integrity_check";
            // For a sound database, integrity_check returns a single row reading ok. Otherwise the
            // first row holds the first problem found, which goes into the exception message.
            result = cmd.ExecuteScalar() as string;
        }
        catch (SqliteException ex)
        {
            throw new InvalidDataException("Záloha není platná databáze: " + ex.Message, ex);
        }

        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Záloha je poškozená (" + result + "), obnovení zrušeno.");
    }

    /// <summary>
    /// Přepíše živou DB obsahem zálohy přes sqlite3_backup API, bez poolu připojení.
    /// </summary>
    private static void OverwriteWithCopy(string backupFile, string liveFile)
    {
        var srcCs = new SqliteConnectionStringBuilder { DataSource = backupFile, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
        var dstCs = new SqliteConnectionStringBuilder { DataSource = liveFile, Pooling = false }.ToString();
        using (var src = new SqliteConnection(srcCs))
        using (var dst = new SqliteConnection(dstCs))
        {
            src.Open();
            dst.Open();
            // Here the extracted backup is the source and the live file is the destination, so the
            // live database ends up with the backup's content.
            src.BackupDatabase(dst);
        }
    }

    private async Task ReleaseConnectionsAsync()
    {
        // Zavřít připojení AppDbContextu
        try
        {
            using var scope = _services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.CloseConnectionAsync();
        }
        catch { }
        // Vyčistit pool a nechat doběhnout finalizéry, aby se uvolnily zámky souboru
        SqliteConnection.ClearAllPools();
        // Clearing, collecting, waiting for finalizers and clearing again closes connections that
        // are only released when finalized, so no leftover handle holds the live file during the
        // copy.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        SqliteConnection.ClearAllPools();
    }

    private static string SanitizeReason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            return "manual";
        // Only letters, digits, hyphens and underscores are kept, cut to 32 characters. For
        // example, before update/v2 becomes beforeupdatev2, and a reason made only of symbols
        // falls back to manual.
        var cleaned = new string(reason.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        if (cleaned.Length == 0)
            return "manual";
        return cleaned.Length <= 32 ? cleaned : cleaned[..32];
    }

    private static string ExtractReason(string fileName)
    {
        // zaucto-backup-{timestamp}-{reason}.zip
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var body = stem.StartsWith(BackupFilePrefix) ? stem.Substring(BackupFilePrefix.Length) : stem;
        // For example, the body yyyy-MM-dd-HHmmss-pre-restore splits into six parts. The first
        // four are the stamp, and the rest, rejoined with hyphens, gives pre-restore.
        var parts = body.Split('-');
        if (parts.Length < 5) // date(3) + time(1) + reason(1..n)
            return "manual";
        return string.Join('-', parts.Skip(4));
    }
}
