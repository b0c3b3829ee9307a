/*
 * Builds a SPAYD payment string: a header followed by '*'-separated KEY:value fields for the
 * account, amount, currency and optional symbols and message. When only a domestic account and
 * bank code are known, it first derives a CZ IBAN with mod-97 check digits. Invalid key input
 * yields null.
 */
using System.Globalization;
using System.Text;

namespace GalmeRel.Core.Services;

public class SpaydService : ISpaydService
{
    public string? GenerateSpayd(string iban, decimal amount, string? vs, string? ks, string? message, string currencyCode = "CZK")
    {
        if (string.IsNullOrWhiteSpace(iban)) return null;
        // A blank IBAN or a zero or negative amount produces no payment string.
        if (amount <= 0) return null;

        var ibanClean = iban.Replace(" ", "").ToUpperInvariant();

        var sb = new StringBuilder();
        sb.Append("SPD*1.0");
        sb.Append("*ACC:").Append(ibanClean);
        // The invariant culture with F2 keeps a dot as the separator in any locale: 1234.5 becomes
        // 1234.50.
        sb.Append("*AM:").Append(amount.ToString("F2", CultureInfo.InvariantCulture));
        sb.Append("*CC:").Append(currencyCode);

        var vsValid = PlatnySymbol(vs);
        if (vsValid is not null) sb.Append("*X-VS:").Append(vsValid);

        var ksValid = PlatnySymbol(ks);
        if (ksValid is not null) sb.Append("*X-KS:").Append(ksValid);

        if (!string.IsNullOrWhiteSpace(message))
        {
            var msg = message.Trim();
            if (msg.Length > 60) msg = msg.Substring(0, 60);
            // Escapování znaků '*' dle SPAYD standardu
            sb.Append("*MSG:").Append(msg.Replace("*", "%2A"));
        }

        return sb.ToString();
    }

    internal static string? PlatnySymbol(string? symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return null;
        var s = symbol.Trim();
        // A symbol must be 1 to 10 ASCII digits after trimming; anything else is left out of the
        // output rather than failing the whole string.
        if (s.Length > 10 || !s.All(char.IsAsciiDigit)) return null;
        return s;
    }

    public string? GenerateSpaydFromAccount(string? ucet, string? kodBanky, string? iban, decimal amount, string? vs, string? ks, string? message, string currencyCode = "CZK")
    {
        if (string.IsNullOrWhiteSpace(iban))
        {
            iban = ConvertToIban(ucet, kodBanky);
        }
        // A null from ConvertToIban hits GenerateSpayd's blank check, so the result is null too.
        return GenerateSpayd(iban!, amount, vs, ks, message, currencyCode);
    }

    public string? ConvertToIban(string? ucet, string? kodBanky)
    {
        if (string.IsNullOrWhiteSpace(ucet) || string.IsNullOrWhiteSpace(kodBanky)) return null;

        var ucetClean = ucet.Trim().Replace(" ", "");
        var bankaClean = kodBanky.Trim().Replace(" ", "");
        if (bankaClean.Length > 4) return null;
        bankaClean = bankaClean.PadLeft(4, '0');

        string cislo;
        string predcislo;
        var pomlcka = ucetClean.IndexOf('-');
        // An account written as prefix-number is split at the first dash; without a dash the
        // prefix is zero.
        if (pomlcka >= 0)
        {
            predcislo = ucetClean.Substring(0, pomlcka);
            cislo = ucetClean.Substring(pomlcka + 1);
        }
        else
        {
            predcislo = "0";
            cislo = ucetClean;
        }

        // Akceptujeme jen platné číslo účtu (max 6 + 10 číslic, kód banky
        // max 4 číslice); cokoli jiného (písmena i '*') vrací null.
        if (predcislo.Length > 6 || cislo.Length > 10)
            return null;
        if (!(predcislo + cislo + bankaClean).All(char.IsAsciiDigit))
            return null;

        predcislo = predcislo.PadLeft(6, '0');
        cislo = cislo.PadLeft(10, '0');

        // Example: account 19-123 at bank 800 gives 0800 + 000019 + 0000000123.
        var bban = bankaClean + predcislo + cislo; // 4 + 6 + 10 = 20 characters

        // Kontrolní číslice pro CZ: CZ00 + BANK + ...
        var toCheck = bban + "123500"; // CZ = 12 35 00 (originální kód země CZ)
        
        var remainder = 0;
        foreach (var c in toCheck)
        {
            // Reducing mod 97 one digit at a time avoids building the 26-digit number, which would
            // not fit in a long.
            remainder = (remainder * 10 + (c - '0')) % 97;
        }

        // The check digits are 98 minus the remainder, padded to two digits: a remainder of 95
        // gives 03.
        var kontroly = 98 - remainder;
        var kontrolyStr = kontroly.ToString().PadLeft(2, '0');

        return $"CZ{kontrolyStr}{bban}";
    }
}
