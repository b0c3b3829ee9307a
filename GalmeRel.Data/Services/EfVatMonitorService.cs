/*
 * Computes the current year's taxable turnover in CZK, up to and including today, for a company
 * and every company record with the same trimmed IČO. It also records the dates on which the
 * running total first exceeds the annual and immediate limits. Invoices are filtered by
 * StavFaktury.JenZdanitelnaPlneni, dated by DatumUzdp or else DatumVydani, converted with
 * MenaPrepocet.NaKc and summed in date order.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Data.Services;

public class EfVatMonitorService : IVatMonitorService
{
    private readonly AppDbContext _db;

    public EfVatMonitorService(AppDbContext db) => _db = db;

    public async Task<VatMonitorResult> CalculateYearTurnoverAsync(int firmaInfoId)
    {
        var dnes = DateTime.Today;
        var odDatum = new DateTime(dnes.Year, 1, 1);
        // This is an exclusive upper bound at midnight tomorrow, so invoices dated at any time
        // today still count.
        var doDatum = dnes.AddDays(1);

        var firmaInfo = await _db.FirmaInfo
            .AsNoTracking()
            .FirstOrDefaultAsync(f => f.Id == firmaInfoId);

        // If no company row is found, the IČO is null and only the requested id is summed.
        var ico = firmaInfo?.Ico?.Trim();

        // Sčítáme všechny firmy s týmž IČO. Bez IČO jen tuto firmu.
        List<int> firmyIds;
        if (string.IsNullOrEmpty(ico))
        {
            firmyIds = new List<int> { firmaInfoId };
        }
        else
        {
            firmyIds = await _db.FirmaInfo
                .Where(f => f.Ico != null && f.Ico.Trim() == ico)
                .Select(f => f.Id)
                .ToListAsync();
        }

        // Základ DPH = cena celkem − DPH celkem, převedeno na Kč kurzem faktury.
        var plneni = await StavFaktury.JenZdanitelnaPlneni(_db.FakturyVydane
                .Where(f => f.FirmaInfoId.HasValue
                            && firmyIds.Contains(f.FirmaInfoId.Value)))
            .Select(f => new
            {
                Den = f.DatumUzdp ?? f.DatumVydani,
                Castka = f.CenaCelSDph - f.CenaCelDph,
                f.MenaKod,
                f.Kurz
            })
            .Where(f => f.Den.HasValue && f.Den.Value >= odDatum && f.Den.Value < doDatum)
            .ToListAsync();

        // DoDatum reports today, not the exclusive bound used in the query.
        var result = new VatMonitorResult
        {
            Rok = dnes.Year,
            OdDatum = odDatum,
            DoDatum = dnes
        };

        // The date order matters because each crossing date is the day the running total passes a
        // limit.
        foreach (var f in plneni.OrderBy(f => f.Den))
        {
            var castkaKcNullable = MenaPrepocet.NaKc(f.Castka, f.MenaKod, f.Kurz);
            // Amounts that cannot be converted are counted in PocetBezKurzu and left out of Obrat.
            if (!castkaKcNullable.HasValue)
            {
                result.PocetBezKurzu++;
                continue;
            }
            var castkaKc = castkaKcNullable.Value;

            result.Obrat += castkaKc;

            // Datum prvního překročení limitů v běžném roce.
            if (result.DatumPrekroceniRocniho == null
                && result.Obrat > VatMonitorResult.LimitRocni)
            {
                // The null check keeps the first crossing date, and the strict comparison means a
                // total exactly at the limit does not count.
                result.DatumPrekroceniRocniho = f.Den!.Value.Date;
            }
            if (result.DatumPrekroceniOkamziteho == null
                && result.Obrat > VatMonitorResult.LimitOkamzity)
            {
                result.DatumPrekroceniOkamziteho = f.Den!.Value.Date;
            }
        }

        return result;
    }
}
