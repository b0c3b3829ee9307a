using System.Globalization;
using System.Text.RegularExpressions;

namespace GalmeRel.Core.Eet;

/// <summary>
/// Textové formáty, které EET zprávě předepisuje: částky a datum v pražském čase.
/// </summary>
public static class EetFormat
{
    /// <summary>Absolutní hodnota částky musí být menší než tato hranice.</summary>
    public const decimal HraniceCastky = 100_000_000m;

    /// <summary>
    /// At most eight integer digits, exactly two decimals and no leading zeros. "-0.xx" is allowed
    /// only for non-zero cents, so "-0.00" fails.
    /// </summary>
    private static readonly Regex MaskaCastky = new(@"^((0|-?[1-9]\d{0,7})\.\d\d|-0\.(0[1-9]|[1-9]\d))$", RegexOptions.CultureInvariant);
    private static readonly Regex MaskaData = new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}[+-]\d{2}:\d{2}$", RegexOptions.CultureInvariant);

    /// <summary>Časové pásmo Europe/Prague.</summary>
    public static TimeZoneInfo Praha { get; } = NajdiPrahu();

    private static TimeZoneInfo NajdiPrahu()
    {
        foreach (var id in new[] { "Europe/Prague", "Central Europe Standard Time" })
        {
            // Tries the IANA name first, then the Windows name, so the lookup works on both kinds
            // of system.
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { /* další jméno */ }
            catch (InvalidTimeZoneException) { /* poškozená data v systému */ }
        }
        // Without the zone no EET date can be formatted, so this fails loudly instead of falling
        // back to local time.
        throw new InvalidOperationException("V systému chybí časové pásmo Europe/Prague — EET nelze odeslat.");
    }

    /// <summary>
    /// Částka s tečkou a dvěma desetinnými místy, nezávisle na kultuře.
    /// Částku s víc desetinnými místy nebo mimo hranici odmítne.
    /// </summary>
    public static string Castka(decimal hodnota)
    {
        // 1.005 is rejected rather than rounded, and 1.5 passes and prints as "1.50".
        if (decimal.Round(hodnota, 2) != hodnota)
            throw new ArgumentException($"Částka {hodnota} má víc než dvě desetinná místa.", nameof(hodnota));
        // 99999999.99 passes and 100000000 fails, in either sign.
        if (Math.Abs(hodnota) >= HraniceCastky)
            throw new ArgumentOutOfRangeException(nameof(hodnota), $"Částka {hodnota} není menší než 100 milionů Kč.");
        return hodnota.ToString("0.00", CultureInfo.InvariantCulture);
    }

    public static bool JePlatnaCastka(string? text) => text != null && MaskaCastky.IsMatch(text);

    /// <summary>
    /// Datum převedené do pražského času, bez ohledu na lokální pásmo počítače.
    /// </summary>
    public static string Datum(DateTimeOffset okamzik)
        => TimeZoneInfo.ConvertTime(okamzik, Praha).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Vyloží zadaný čas jako pražský a doplní k němu offset pásma Europe/Prague.
    /// </summary>
    public static DateTimeOffset ZPrazskehoCasu(DateTime mistni)
    {
        // Resetting Kind makes GetUtcOffset read the value as Prague wall time. A Utc or Local
        // Kind would otherwise be converted first.
        var nespecifikovany = DateTime.SpecifyKind(mistni, DateTimeKind.Unspecified);
        return new DateTimeOffset(nespecifikovany, Praha.GetUtcOffset(nespecifikovany));
    }

    public static bool JePlatneDatum(string? text)
    {
        if (text == null || !MaskaData.IsMatch(text)) return false;
        if (!DateTimeOffset.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:sszzz",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var hodnota))
            return false;
        // The offset must match Prague at that instant: +01:00 in winter and +02:00 in summer.
        return hodnota.Offset == Praha.GetUtcOffset(hodnota.UtcDateTime);
    }
}
