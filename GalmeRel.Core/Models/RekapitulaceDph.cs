using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Models;

/// <summary>
/// Sestavení rekapitulace DPH (sazba, základ, daň, celkem) z položek dokladu.
/// </summary>
public static class RekapitulaceDph
{
    /// <summary>
    /// Seskupí položky podle sazby, vynechá nulové řádky a seřadí sestupně dle sazby.
    /// Při cizí měně se ke každé sazbě dopočte DPH v CZK (null u tuzemské měny).
    /// </summary>
    public static IReadOnlyList<RadekRekapitulaceDph> Sestav(
        IEnumerable<SkladZbozi> polozky, string? mena, decimal? kurz)
    {
        var ciziMena = MenaPrepocet.JeCiziMena(mena);
        return polozky
            .GroupBy(p => p.DphPr)
            .Select(g =>
            {
                // The tax is summed per rate before conversion and rounded only once, so rounding
                // each item separately cannot drift the total.
                var dph = g.Sum(p => p.CelkemDph);
                var sazba = g.Key;
                // In a foreign currency, DphKc can still be null when the rate is missing or not
                // positive, because NaKc returns null in that case.
                var dphKc = !ciziMena ? null : MenaPrepocet.NaKc(dph, mena, kurz);
                return new RadekRekapitulaceDph(
                    sazba,
                    g.Sum(p => p.CelkemBez),
                    dph,
                    g.Sum(p => p.CelkemS),
                    dphKc);
            })
            .Where(r => r.Zaklad != 0 || r.Dph != 0 || r.Celkem != 0)
            .OrderByDescending(r => r.Sazba)
            .ToList();
    }

    /// <summary>
    /// Rekapitulace DPH patří na doklad jen u plátce a jen bez přenesené
    /// daňové povinnosti.
    /// </summary>
    public static bool PatriNaDoklad(DphStatus stavPriVystaveni, bool prenesenaDanPovinnost) =>
        stavPriVystaveni != DphStatus.NePlatceDph && !prenesenaDanPovinnost;
}
