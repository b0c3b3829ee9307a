namespace GalmeRel.Core.Services;

/// <summary>
/// Tvorba SPAYD QR platebního kódu.
/// </summary>
public interface ISpaydService
{
    /// <summary>
    /// Vygeneruje SPAYD řetězec.
    /// </summary>
    string? GenerateSpayd(string iban, decimal amount, string? vs, string? ks, string? message, string currencyCode = "CZK");

    /// <summary>
    /// SPAYD z čísla účtu a kódu banky, není-li zadán IBAN.
    /// </summary>
    string? GenerateSpaydFromAccount(string? ucet, string? kodBanky, string? iban, decimal amount, string? vs, string? ks, string? message, string currencyCode = "CZK");

    /// <summary>
    /// CZ ucet+kodBanky -> IBAN.
    /// </summary>
    string? ConvertToIban(string? ucet, string? kodBanky);
}
