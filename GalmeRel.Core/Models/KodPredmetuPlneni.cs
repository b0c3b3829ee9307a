/*
 * Holds the subject-of-supply code list for the KH report, with lookup by code text and a display
 * string. Codes are strings because some have a letter suffix, such as "1a" or "4a". Najdi returns
 * null for null, empty or whitespace input. Otherwise it trims the input and compares it exactly
 * and case-sensitively against Vsechny, so "1A" or an unlisted code also yields null.
 */
namespace GalmeRel.Core.Models;

/// <summary>
/// Kód předmětu plnění (číselník dle MF ČR) pro výkaz KH.
/// </summary>
public sealed record KodPredmetuPlneni(string Kod, string Nazev)
{
    /// <summary>
    /// Each lettered variant follows its base code. Najdi takes the first match, so a duplicated
    /// code would hide any later entry with that code.
    /// </summary>
    public static IReadOnlyList<KodPredmetuPlneni> Vsechny { get; } =
    [
        new("1", "Zlato"),
        new("1a", "Zlato – zprostředkování dodání investičního zlata"),
        new("3", "Dodání nemovité věci"),
        new("3a", "Dodání nemovité věci v nuceném prodeji"),
        new("4", "Stavební a montážní práce"),
        new("4a", "Stavební a montážní práce – poskytnutí pracovníků"),
        new("5", "Zboží uvedené v příloze č. 5"),
        new("6", "Dodání zboží poskytnutého původně jako záruka"),
        new("7", "Dodání zboží po postoupení výhrady vlastnictví"),
        new("11", "Povolenky na emise skleníkových plynů"),
        new("12", "Obiloviny a technické plodiny"),
        new("13", "Kovy"),
        new("14", "Mobilní telefony"),
        new("15", "Integrované obvody"),
        new("16", "Přenosná zařízení pro automatizované zpracování dat"),
        new("17", "Videoherní konzole"),
        new("18", "Dodání certifikátů elektřiny"),
        new("19", "Dodání elektřiny soustavami nebo sítěmi obchodníkovi"),
        new("20", "Dodání plynu soustavami nebo sítěmi obchodníkovi"),
        new("21", "Poskytnutí vymezených služeb elektronických komunikací"),
    ];

    /// <summary>Vyhledá dle kódu, null když je kód prázdný nebo neznámý.</summary>
    public static KodPredmetuPlneni? Najdi(string? kod) =>
        string.IsNullOrWhiteSpace(kod) ? null
            : Vsechny.FirstOrDefault(k => k.Kod == kod.Trim());

    /// <summary>
    /// For example, code "4a" gives "4a – Stavební a montážní práce – poskytnutí pracovníků".
    /// </summary>
    public string Popis => $"{Kod} – {Nazev}";
}
