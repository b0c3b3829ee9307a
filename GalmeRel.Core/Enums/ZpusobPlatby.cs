using System;
using System.Globalization;
using System.Text;

namespace GalmeRel.Core.Enums;

/// <summary>
/// Převod textu "Způsob platby" (z databáze nebo z UI)
/// na enum <see cref="PaymentMethod"/> a zpět na lokalizovaný text.
/// </summary>
public static class ZpusobPlatby
{
    /// <summary>
    /// Vrátí <see cref="PaymentMethod"/> pro libovolný text z DB (CZ lokalizace
    /// i bez diakritiky a tolerantní k velkým písmenům). Pokud text nic relevantního
    /// neobsahuje, vrací <c>null</c>.
    /// </summary>
    public static PaymentMethod? Precti(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Enum.IsDefined rejects numeric text such as "7", which TryParse would otherwise accept
        // as an undefined value.
        if (Enum.TryParse<PaymentMethod>(text.Trim(), ignoreCase: true, out var parsed)
            && Enum.IsDefined(parsed))
        {
            return parsed;
        }

        // Substring matching follows a fixed order: "hotov" is tested before "kart" and "bank", so
        // text containing several keywords resolves to the first match.
        var deburred = BezDiakritiky(text).ToLowerInvariant();
        if (deburred.Contains("hotov")) return PaymentMethod.Hotove;
        if (deburred.Contains("kart") || deburred.Contains("card")) return PaymentMethod.Kartou;
        if (deburred.Contains("prevod") || deburred.Contains("bank")) return PaymentMethod.Prevodem;
        return null;
    }

    /// <summary>
    /// Lokalizovaný text pro UI (CS).
    /// </summary>
    public static string Text(this PaymentMethod zpusob) => zpusob switch
    {
        PaymentMethod.Hotove => "Hotově",
        PaymentMethod.Kartou => "Kartou",
        _ => "Převodem",
    };

    /// <summary>
    /// Bezpečná zpětná lokalizace: pokud text rozpozná na enum, vybere správný
    /// CZ řetězec; jinak nechá text beze změny.
    /// </summary>
    public static string TextZUlozeneho(string? text)
    {
        var enumVal = Precti(text);
        // If the text is not recognised, it is returned unchanged, which includes returning null
        // when the input was null.
        return enumVal.HasValue ? enumVal.Value.Text() : text!;
    }

    private static string BezDiakritiky(string s)
    {
        var sb = new StringBuilder(s.Length);
        // FormD splits each accented letter into a base letter plus combining marks, and dropping
        // the marks leaves the plain letter, so "Hotově" becomes "Hotove".
        var normalized = s.Normalize(NormalizationForm.FormD);
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        return sb.ToString();
    }
}
