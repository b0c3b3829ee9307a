using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using MigrationProgram = GalmeRel.Migration.Program;

namespace GalmeRel.App.Services;

/// <summary>
/// Desktop bridge to the migration tool: SDF import, check of data to be replaced
/// and demo data seed.
/// </summary>
public class DesktopMigrationService : IMigrationService
{
    public bool IsSupported => true;

    /// <summary>
    /// The import and the count run on a pool thread so they do not block the UI thread.
    /// </summary>
    public Task<int> RunSdfImportAsync(string sdfPath, string dbPath, string? sdfPassword = null)
        => Task.Run(() => MigrationProgram.RunSdfImport(sdfPath, dbPath, sdfPassword));

    public Task<DataKNahrazeni> SpocitejDataKNahrazeniAsync(string dbPath)
        => Task.Run(() => MigrationProgram.SpocitejDataKNahrazeni(dbPath));

    /// <summary>
    /// This runs synchronously on the caller's thread, unlike the import and the count.
    /// </summary>
    public int RunDemoSeed(string dbPath)
    {
        return MigrationProgram.RunDemoSeed(dbPath);
    }
}
