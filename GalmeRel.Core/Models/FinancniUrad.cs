/*
 * Defines a selectable tax office as a code and a name, with a fixed list of fifteen offices and a
 * combined display text.
 */
namespace GalmeRel.Core.Models;

/// Finanční úřad k výběru.
public sealed record FinancniUrad(int Kod, string Nazev)
{
    /// <summary>
    /// The list stays in declaration order: codes 451 to 464 come first and code 13 comes last, so
    /// it is not sorted by code.
    /// </summary>
    public static IReadOnlyList<FinancniUrad> Vsechny { get; } =
    [
        new(451, "Finanční úřad pro hlavní město Prahu"),
        new(452, "Finanční úřad pro Středočeský kraj"),
        new(453, "Finanční úřad pro Jihočeský kraj"),
        new(454, "Finanční úřad pro Plzeňský kraj"),
        new(455, "Finanční úřad pro Karlovarský kraj"),
        new(456, "Finanční úřad pro Ústecký kraj"),
        new(457, "Finanční úřad pro Liberecký kraj"),
        new(458, "Finanční úřad pro Královéhradecký kraj"),
        new(459, "Finanční úřad pro Pardubický kraj"),
        new(460, "Finanční úřad pro Kraj Vysočina"),
        new(461, "Finanční úřad pro Jihomoravský kraj"),
        new(462, "Finanční úřad pro Olomoucký kraj"),
        new(463, "Finanční úřad pro Moravskoslezský kraj"),
        new(464, "Finanční úřad pro Zlínský kraj"),
        new(13, "Specializovaný finanční úřad"),
    ];

    /// <summary>
    /// Text for pickers, joined with an en dash; for example, code 13 gives "13 – Specializovaný
    /// finanční úřad".
    /// </summary>
    public string Popis => $"{Kod} – {Nazev}";
}
