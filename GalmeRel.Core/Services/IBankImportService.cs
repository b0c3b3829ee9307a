using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;

namespace GalmeRel.Core.Services;

/// <summary>
/// Služba pro import a párování bankovních pohybů s fakturami.
/// </summary>
public interface IBankImportService
{
    /// <summary>
    /// Parsuje CSV soubor a vrátí list bankovních transakcí.
    /// </summary>
    Task<List<BankTransaction>> ParseCsvAsync(string filePath, BankFormat format);

    /// <summary>
    /// Najde shody transakcí s fakturami.
    /// </summary>
    Task<List<BankMatchResult>> MatchTransactionsAsync(
        List<BankTransaction> transactions,
        int? firmaInfoId = null);

    /// <summary>
    /// Potvrdí shody.
    /// </summary>
    Task<int> ConfirmMatchesAsync(List<BankMatchResult> matches);
}
