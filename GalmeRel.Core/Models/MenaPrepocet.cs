using GalmeRel.Core.Services;

namespace GalmeRel.Core.Models;

/// <summary>
/// Přepočet částek dokladu v cizí měně do CZK podle kurzu dokladu.
/// </summary>
public static class MenaPrepocet
{
    /// <summary>
    /// The comparison with this code ignores case and surrounding spaces, so " czk " also counts as
    /// the home currency.
    /// </summary>
    public const string Koruna = "CZK";

    /// <summary>True, pokud doklad používá jinou než tuzemskou (CZK) měnu.</summary>
    public static bool JeCiziMena(string? mena) =>
        !string.IsNullOrWhiteSpace(mena) &&
        !string.Equals(mena.Trim(), Koruna, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hodnota v CZK z částky v cizí měně dle kurzu.
    /// Pro tuzemskou měnu vrací hodnotu beze změny; bez kladného kurzu null.
    /// </summary>
    public static decimal? NaKc(decimal castka, string? mena, decimal? kurz) =>
        !JeCiziMena(mena) ? castka
        : kurz is > 0 ? VatCalculator.Haler(castka * kurz.Value)
        : null;
}
