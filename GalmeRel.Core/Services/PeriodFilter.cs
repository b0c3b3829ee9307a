using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Services;

/// <summary>
/// Kalkuluje rozsah dat pro časové filtry ve statistikách a TopBaru.
/// </summary>
public class PeriodFilter
{
    /// <summary>
    /// Vrací (dateFrom, dateTo) pro daný časový filtr.
    /// DateTo je referenční datum (výchozí dnes).
    /// </summary>
    public (DateTime DateFrom, DateTime DateTo) GetRange(TimePeriod period, DateTime? referenceDate = null)
    {
        DateTime now;
        if (referenceDate.HasValue)
        {
            // Only the date is kept, so the range boundaries are midnight. Callers wanting the
            // whole last day must treat DateTo as inclusive of that day.
            now = referenceDate.Value.Date;
        }
        else
        {
            now = DateTime.Today;
        }
        var dateTo = now;
        
        var dateFrom = period switch
        {
            TimePeriod.Den => now.AddDays(-1),
            TimePeriod.Tyden => now.AddDays(-7),
            TimePeriod.Mesic => new DateTime(now.Year, now.Month, 1), // vždy dnešní měsíc
            TimePeriod.Pololeti => now.Month >= 7 
                ? new DateTime(now.Year, 7, 1)   // od 1.7. do dnes
                : new DateTime(now.Year, 1, 1),   // od 1.1. do dnes
            TimePeriod.Rok => new DateTime(now.Year, 1, 1), // vždy dnešní rok
            TimePeriod.Vlastni => now.AddYears(-10),   // fallback (se zvoleným rozsahem volající předá svoje datumy)
            _ => now.AddYears(-10)
        };
        
        return (dateFrom, dateTo);
    }
}
