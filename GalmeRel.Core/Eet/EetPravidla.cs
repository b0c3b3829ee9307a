using System.Globalization;
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Eet;

/// <summary>Pravidla EET pro doklad — čisté výpočty bez přístupu k DB.</summary>
public static class EetPravidla
{
    /// <summary>Max. délka pořadového čísla účtenky.</summary>
    public const int MaxDelkaPoradovehoCisla = 25;

    /// <summary>Hotovost i platební karta — jediné tržby zakládající povinnost evidence.</summary>
    public static bool PodlehaEet(string? zpusobPlatby, bool eetZapnuto) =>
        eetZapnuto && ZpusobPlatby.Precti(zpusobPlatby) is PaymentMethod.Hotove or PaymentMethod.Kartou;

    /// <summary>
    /// Pořadové číslo = očištěné číslo dokladu + "/" + ID platby, zkrácené zleva na
    /// <see cref="MaxDelkaPoradovehoCisla"/> znaků (zkracuje se číslo dokladu, ne koncovka "/ID").
    /// Prázdné číslo dokladu nahradí "P".
    /// </summary>
    public static string PoradoveCislo(string? cisloDokladu, int platbaId)
    {
        // The suffix is never shortened, so payment ids stay unique within the 25 characters.
        var koncovka = "/" + platbaId.ToString(CultureInfo.InvariantCulture);

        var vycistene = new System.Text.StringBuilder();
        foreach (var znak in cisloDokladu ?? string.Empty)
            vycistene.Append(JePovolenyZnak(znak) ? znak : '-');
        // Trim runs before truncation, yet truncation can expose a leading space again.
        var cislo = vycistene.ToString().Trim();

        var kapacita = MaxDelkaPoradovehoCisla - koncovka.Length;
        // Keeps the rightmost characters, e.g. "FV-2024-000123" with suffix "/98765432101234" (15
        // characters) keeps "024-000123".
        if (cislo.Length > kapacita)
            cislo = cislo[^kapacita..];

        // An empty or all-whitespace number becomes "P", e.g. "P/42".
        return cislo.Length == 0 ? "P" + koncovka : cislo + koncovka;
    }

    /// <summary>Znaky povolené v pořadovém čísle: [A-Za-z0-9:;_#/ \.,\-].</summary>
    public static bool JePovolenyZnak(char c) =>
        (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
        || c is ':' or ';' or '#' or ' ' or '/' or ',' or '_' or '.' or '-';

    /// <summary>
    /// DIČ bez bílých znaků a velkými písmeny, pokud projde kontrolou <see cref="EetValidator.JePlatneEic"/>;
    /// jinak null.
    /// </summary>
    public static string? EicZDic(string? dic)
    {
        if (string.IsNullOrWhiteSpace(dic))
            return null;
        // All whitespace is removed, inner spaces too, so "cz 123" becomes "CZ123".
        var kandidat = new string(dic.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        return EetValidator.JePlatneEic(kandidat) ? kandidat : null;
    }
}
