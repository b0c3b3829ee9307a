using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;

namespace GalmeRel.Data.Services;

// Placeholder so the App compiles; the bank-import helper (issue 3) replaces this file.
public class EfBankImportService : IBankImportService
{
    public EfBankImportService(AppDbContext db) { }

    public Task<List<BankTransaction>> ParseCsvAsync(string filePath, BankFormat format) => throw new NotSupportedException();

    public Task<List<BankMatchResult>> MatchTransactionsAsync(List<BankTransaction> transactions, int? firmaInfoId = null) => throw new NotSupportedException();

    public Task<int> ConfirmMatchesAsync(List<BankMatchResult> matches) => throw new NotSupportedException();
}
