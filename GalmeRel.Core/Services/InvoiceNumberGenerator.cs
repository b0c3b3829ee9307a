namespace GalmeRel.Core.Services;

/// <summary>
/// Generátor čísel faktur – čistá logika bez DB závislostí.
/// </summary>
public class InvoiceNumberGenerator
{
    /// <summary>
    /// Vygeneruje další číslo faktury na základě prefixu, aktuálního čísla a suffixu.
    /// Např: prefix="2026", current=5801, suffix="" → "2026" + (5801+1) = "20265802"
    /// Např: prefix="FV", current=100, suffix="-R" → "FV" + 101 + "-R" = "FV101-R"
    /// </summary>
    public string Generate(string prefix, int currentNumber, string suffix)
    {
        // No overflow check: int.MaxValue wraps to a negative number in an unchecked context.
        var next = currentNumber + 1;
        // A prefix of digits just concatenates. Example: "2026" and 5802 give "20265802", so the
        // prefix width is not separated from the counter.
        return $"{prefix ?? ""}{next}{suffix ?? ""}";
    }

    /// <summary>
    /// Doporučí další číslo na základě posledního použitého (jen inkrement).
    /// </summary>
    public int GetNextSequential(int currentNumber) => currentNumber + 1;

    /// <summary>
    /// Variabilní symbol odvozený výhradně z číselné části čísla faktury –
    /// všechny nečíselné znaky (písmena, pomlčky) se ignorují,
    /// ponechá se jen číselná část.
    /// </summary>
    public static string VariabilniSymbolZCisla(string cisloFaktury)
        => new string((cisloFaktury ?? "").Where(char.IsDigit).ToArray());
}
