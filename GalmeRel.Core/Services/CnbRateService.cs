/*
 * Fetches the Czech National Bank daily rate list for a given day and reduces it to the
 * crowns-per-unit rate of one currency. GetRateAsync downloads the JSON and hands it to the static
 * Parse. It turns every failure, including a currency the list lacks, into an error message
 * instead of throwing, so exactly one of the tuple's two values is set.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace GalmeRel.Core.Services;

/// <summary>Kurz měny vůči koruně (Kč za jednotku) platný pro daný den.</summary>
public record CnbKurz(string Mena, decimal KcZaJednotku, DateTime PlatnyPro);

/// <summary>
/// Kurzovní lístek ČNB otevřeným rozhraním api.cnb.cz. Klíč ani registrace
/// nejsou potřeba.
/// </summary>
public class CnbRateService : ICnbRateService
{
    private const string BaseUrl = "https://api.cnb.cz/cnbapi/exrates/daily";
    /// <summary>
    /// One static client serves all instances; when its 15-second timeout expires, the request
    /// fails with TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<(CnbKurz? Kurz, string? Error)> GetRateAsync(string mena, DateTime den,
        CancellationToken ct = default)
    {
        try
        {
            var url = ServerUrl.Resolve($"{BaseUrl}?date={den:yyyy-MM-dd}&lang=CZ");
            var json = await Http.GetStringAsync(url, ct);
            var kurz = Parse(json, mena);
            return kurz == null
                ? (null, $"ČNB pro {den:d. M. yyyy} kurz měny {mena} nevyhlašuje.")
                : (kurz, null);
        }
        catch (TaskCanceledException)
        {
            // Reached both when the client timeout expires and when ct is cancelled.
            return (null, "ČNB neodpovídá. Zkuste to za chvíli nebo kurz zadejte ručně.");
        }
        catch (Exception ex)
        {
            return (null, $"Kurz ČNB se nepodařilo načíst: {ex.Message}");
        }
    }

    /// <summary>Vybere kurz z odpovědi ČNB (<c>{rates:[{validFor, amount, currencyCode, rate}]}</c>).
    /// Vystavena jako čistá funkce kvůli otestování.</summary>
    public static CnbKurz? Parse(string json, string mena)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("rates", out var rates)) return null;

        foreach (var r in rates.EnumerateArray())
        {
            var kod = r.GetProperty("currencyCode").GetString();
            // Only the first entry matching the currency code, compared case-insensitively, is
            // used.
            if (!string.Equals(kod, mena, StringComparison.OrdinalIgnoreCase)) continue;

            var mnozstvi = r.GetProperty("amount").GetDecimal();
            var kurz = r.GetProperty("rate").GetDecimal();
            var platnost = DateTime.Parse(r.GetProperty("validFor").GetString()!,
                CultureInfo.InvariantCulture);
            // The rate is divided by the quoted amount, so rate 14.5 for amount 100 becomes 0.145
            // Kč per unit; a non-positive amount yields null.
            return mnozstvi > 0 ? new CnbKurz(mena.ToUpperInvariant(), kurz / mnozstvi, platnost) : null;
        }
        return null;
    }
}
