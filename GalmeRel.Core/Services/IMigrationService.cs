using GalmeRel.Core.Models;

namespace GalmeRel.Core.Services;

/// <summary>
/// Převod dat ze staré databáze.
/// </summary>
public interface IMigrationService
{
    /// <summary>
    /// Import ze staré databáze do cílové DB.
    /// </summary>
    Task<int> RunSdfImportAsync(string sdfPath, string dbPath, string? sdfPassword = null);

    /// <summary>
    /// Spočítá, kolik dat by mělo být nahrazeno.
    /// </summary>
    Task<DataKNahrazeni> SpocitejDataKNahrazeniAsync(string dbPath);

    /// <summary>
    /// Vytvoření ukázkové databáze.
    /// </summary>
    int RunDemoSeed(string dbPath);

    /// <summary>
    /// Zda je konverze podporovaná.
    /// </summary>
    bool IsSupported { get; }
}
