namespace GalmeRel.Core.Services;

/// <summary>
/// Service pro export faktur v XML formatu Pohoda (Stormware).
/// </summary>
public interface IPohodaExportService
{
    /// <summary>
    /// Exportuje vystavene faktury do XML formatu Pohoda.
    /// </summary>
    /// <param name="firmaInfoId">ID firmy.</param>
    /// <param name="datumOd">Dolni mez data vystaveni faktur</param>
    /// <param name="datumDo">Horni mez data vystaveni faktur</param>
    /// <returns>Obsah souboru XML jako string.</returns>
    Task<string> ExportInvoicesAsync(int firmaInfoId, DateTime datumOd, DateTime datumDo, CancellationToken ct = default);
}
