/*
 * Collects per-table record counts and warning messages during an import, then prints them as a
 * summary with a grand total and a warnings section that appears only when there are warnings.
 */
using System.IO;

namespace GalmeRel.Migration;

public sealed class ImportSouhrn
{
    private readonly List<KeyValuePair<string, int>> _pocty = new();
    private readonly List<string> _upozorneni = new();

    /// <summary>
    /// Reading an unknown table gives 0. Setting a value removes any earlier entry and appends the
    /// new one, so a reassigned table moves to the end of the printout. Table names compare
    /// case-sensitively.
    /// </summary>
    public int this[string tabulka]
    {
        get => _pocty.FirstOrDefault(p => p.Key == tabulka).Value;
        set
        {
            _pocty.RemoveAll(p => p.Key == tabulka);
            _pocty.Add(new KeyValuePair<string, int>(tabulka, value));
        }
    }

    public IReadOnlyList<string> Upozorneni => _upozorneni;

    public void Upozorni(string text) => _upozorneni.Add(text);

    public void Vypis(TextWriter writer)
    {
        writer.WriteLine();
        writer.WriteLine("=== Import Summary ===");
        foreach (var (tabulka, pocet) in _pocty)
            writer.WriteLine($"  {tabulka,-30} {pocet,6} records");
        writer.WriteLine($"  {"TOTAL",-30} {_pocty.Sum(p => p.Value),6} records");
        if (_upozorneni.Count == 0)
            return;
        writer.WriteLine();
        writer.WriteLine($"=== Upozornění ({_upozorneni.Count}) ===");
        foreach (var u in _upozorneni)
            writer.WriteLine("  ! " + u);
    }
}
