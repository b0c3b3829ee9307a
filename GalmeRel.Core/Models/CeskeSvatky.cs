/*
 * Decides whether a date is a Czech public holiday or a working day. Fixed holidays are matched by
 * month and day in any year, and two movable ones are counted from Easter Sunday of that date's
 * year.
 */
namespace GalmeRel.Core.Models;

public static class CeskeSvatky
{
    private static readonly (int Mesic, int Den)[] Pevne =
    {
        (1, 1), (5, 1), (5, 8), (7, 5), (7, 6),
        (9, 28), (10, 28), (11, 17), (12, 24), (12, 25), (12, 26)
    };

    /// <summary>Je daný den český státní svátek?</summary>
    public static bool JeSvatek(DateTime den)
    {
        // Compares only month and day, so neither the year nor the time part matters here.
        foreach (var (mesic, d) in Pevne)
            if (den.Month == mesic && den.Day == d) return true;

        var velikonoce = VelikonocniNedele(den.Year);
        return den.Date == velikonoce.AddDays(-2)   // Velký pátek
            || den.Date == velikonoce.AddDays(1);   // Velikonoční pondělí
    }

    /// <summary>Jde o pracovní den (pondělí–pátek, není svátek)?</summary>
    public static bool JePracovniDen(DateTime den) =>
        den.DayOfWeek != DayOfWeek.Saturday
        && den.DayOfWeek != DayOfWeek.Sunday
        && !JeSvatek(den);

    /// <summary>Velikonoční neděle pro daný rok (Meeusův algoritmus).</summary>
    public static DateTime VelikonocniNedele(int rok)
    {
        int a = rok % 19;
        int b = rok / 100;
        int c = rok % 100;
        int d = b / 4;
        int e = b % 4;
        int f = (b + 8) / 25;
        int g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4;
        int k = c % 4;
        int l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;
        // Integer division of the final sum by 31 gives the month, and the remainder plus one
        // gives the day: a sum of 123 gives month 3, day 31.
        int mesic = (h + l - 7 * m + 114) / 31;
        int den = (h + l - 7 * m + 114) % 31 + 1;
        return new DateTime(rok, mesic, den);
    }
}
