namespace GalmeRel.Core.Services;

/// <summary>
/// Validace a normalizace českého čísla bankovního účtu ve formátu
/// "[prefix-]account/bankCode".
///
/// Algoritmus (Modulo 11):
///   - prefix má až 6 cifer (volitelný)
///   - account má 2-10 cifer (povinný)
///   - bankCode je 4 cifry (povinný)
/// </summary>
public static class BankAccountValidator
{
    // Váhy pro výpočet modulo-11, přiřazované od poslední cifry:
    //   prefix (až 6 cifer): 1, 2, 4, 8, 5, 10
    //   account (až 10 cifer): 1, 2, 4, 8, 5, 10, 9, 7, 3, 6
    private static readonly int[] PrefixWeights = { 1, 2, 4, 8, 5, 10 };
    /// <summary>
    /// Example: number 19 gives 1*2 + 9*1 = 11, divisible by 11, so it is valid.
    /// </summary>
    private static readonly int[] NumberWeights = { 1, 2, 4, 8, 5, 10, 9, 7, 3, 6 };

    /// <summary>
    /// Vrací (isValid, normalizedFormat, error). Pokud je vstup prázdný, je považován
    /// za validní (uživatel nemusí zadávat účet u každé adresy — např. právě vytvořený
    /// záznam klienta bez znalosti).
    /// </summary>
    public static (bool IsValid, string Normalized, string? Error) Validate(string? account, string? bankCode)
    {
        var acc = (account ?? "").Trim();
        var bank = (bankCode ?? "").Trim();
        // Both fields empty counts as valid with an empty normalized value, since an account is
        // optional.
        if (acc.Length == 0 && bank.Length == 0) return (true, "", null);
        if (acc.Length == 0) return (false, acc, "Pokud zadáváte kód banky, vyplňte i číslo účtu.");
        if (bank.Length == 0) return (false, acc, "Pokud zadáváte číslo účtu, vyplňte i kód banky.");

        if (bank.Length != 4 || !AllDigits(bank))
            return (false, acc, "Kód banky musí být čtyřmístné číslo.");

        // Rozdělit na prefix a číslo
        string prefix, number;
        // Only the first dash splits; a second dash stays in the number and fails the digit check.
        int dashIdx = acc.IndexOf('-');
        if (dashIdx >= 0)
        {
            prefix = acc.Substring(0, dashIdx);
            number = acc.Substring(dashIdx + 1);
        }
        else
        {
            prefix = "";
            number = acc;
        }

        // Prefix validace (volitelný)
        if (prefix.Length > 0)
        {
            // An empty prefix before the dash, as in "-123", is treated as no prefix.
            if (prefix.Length > 6 || !AllDigits(prefix))
                return (false, acc, "Prefix účtu musí být max. 6 cifer.");
            if (!IsModulo11Valid(prefix, PrefixWeights))
                return (false, acc, "Neplatný kontrolní součet prefixu účtu.");
        }

        // Číslo (povinné)
        if (number.Length < 2 || number.Length > 10 || !AllDigits(number))
            return (false, acc, "Číslo účtu musí být 2 až 10 cifer.");
        if (!IsModulo11Valid(number, NumberWeights))
            return (false, acc, "Neplatný kontrolní součet čísla účtu.");

        // Normalizace: vždy "[prefix-]number/bankCode" bez mezer
        string normalized = prefix.Length > 0
            ? $"{prefix}-{number}/{bank}"
            : $"{number}/{bank}";
        return (true, normalized, null);
    }

    private static bool AllDigits(string s)
    {
        // Only ASCII 0 to 9 are accepted, unlike char.IsDigit which also allows other Unicode
        // digits.
        foreach (char c in s) if (c < '0' || c > '9') return false;
        return true;
    }

    /// <summary>
    /// Modulo 11: váhy se přiřazují od poslední cifry, vážený součet musí být dělitelný 11.
    /// </summary>
    private static bool IsModulo11Valid(string digits, int[] weights)
    {
        // Vstup delší než pole vah je neplatný.
        if (digits.Length > weights.Length) return false;
        int sum = 0;
        for (int i = 0; i < digits.Length; i++)
        {
            int d = digits[i] - '0';
            // Weights run from the last digit, so leading zeros add nothing and short numbers use
            // the low weights.
            int w = weights[digits.Length - 1 - i];
            sum += d * w;
        }
        return sum % 11 == 0;
    }
}
