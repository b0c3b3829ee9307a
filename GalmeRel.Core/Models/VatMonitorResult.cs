using System;
using GalmeRel.Core.Helpers;

namespace GalmeRel.Core.Models;

/// <summary>
/// Vysledek vypoctu VAT monitoringu.
/// </summary>
public class VatMonitorResult
{
    public decimal Obrat { get; set; }
    public int PocetBezKurzu { get; set; }
    public int Rok { get; set; }
    public DateTime OdDatum { get; set; }
    public DateTime DoDatum { get; set; }

    /// <summary>Limity ze zakona (2 000 000 Kc rocni, 2 536 500 Kc okamzity).</summary>
    public const decimal LimitRocni = 2_000_000m;
    public const decimal LimitOkamzity = 2_536_500m;

    /// <summary>
    /// The percentage is always taken against the annual limit, even though the immediate limit is
    /// higher. A turnover of 1 600 000 gives 80 %.
    /// </summary>
    public decimal ProcentoLimitu => (Obrat / LimitRocni) * 100m;
    public bool JeVarovani80 => ProcentoLimitu >= 80m;
    public bool JeVarovani90 => ProcentoLimitu >= 90m;

    // Data, kdy byl prekrocen rocni a okamzity limit.
    public DateTime? DatumPrekroceniRocniho { get; set; }
    public DateTime? DatumPrekroceniOkamziteho { get; set; }
    /// <summary>
    /// The comparison is strictly greater than, so turnover exactly equal to a limit does not count
    /// as exceeding it.
    /// </summary>
    public bool PrekrocenRocniLimit => Obrat > LimitRocni;
    public bool PrekrocenOkamzityLimit => Obrat > LimitOkamzity;

    /// <summary>
    /// Zakonny termin, od ktereho se povinnost za DPH vzniklou rocnim limitem
    /// nebo okamzitym limitem uplatní.
    /// </summary>
    public DateTime? PlatcemOd
    {
        get
        {
            // The immediate-limit date takes priority, and the obligation starts the day after
            // that date.
            if (DatumPrekroceniOkamziteho.HasValue)
            {
                return DatumPrekroceniOkamziteho.Value.AddDays(1);
            }
            // This checks Obrat against the limit rather than DatumPrekroceniRocniho, so it can
            // give a result even when that date is null.
            if (PrekrocenRocniLimit)
            {
                // Povinnost od 1. 1. nasledujiciho roku.
                return new DateTime(Rok + 1, 1, 1);
            }
            return null;
        }
    }

    /// <summary>
    /// Lhuta pro podani prihlasky: 10 pracovnich dni od prekroceni limitu.
    /// </summary>
    public DateTime? LhutaPrihlasky
    {
        get
        {
            // The immediate-limit date comes before the annual-limit date.
            var zaklad = DatumPrekroceniOkamziteho ?? DatumPrekroceniRocniho;
            if (!zaklad.HasValue) return null;
            return PridatPracovniDny(zaklad.Value, 10);
        }
    }

    /// <summary>
    /// Counting starts on the day after od, so od itself is never counted. Only days that
    /// CeskeSvatky.JePracovniDen accepts reduce the count, and a count of zero or less returns
    /// od.Date.
    /// </summary>
    public static DateTime PridatPracovniDny(DateTime od, int pocet)
    {
        var d = od.Date;
        while (pocet > 0)
        {
            d = d.AddDays(1);
            if (CeskeSvatky.JePracovniDen(d)) pocet--;
        }
        return d;
    }
}
