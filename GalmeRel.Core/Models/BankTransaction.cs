/*
 * One parsed bank statement line: date, amount, variable symbol, sender, note, counter-account and
 * the raw line text.
 */
namespace GalmeRel.Core.Models;

public class BankTransaction
{
    public DateTime Datum { get; set; }
    public decimal Castka { get; set; }
    public string? VariabilniSymbol { get; set; }
    public string? Odesilatel { get; set; }
    public string? Poznamka { get; set; }
    public string? Protiucet { get; set; }
    public string? RawLine { get; set; }
}
