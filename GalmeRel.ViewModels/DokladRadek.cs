using GalmeRel.Core.Entities;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;

namespace GalmeRel.ViewModels;

/// <summary>
/// Jeden řádek seznamu dokladů (přehled plateb, soupis faktur) — společný tvar pro vydané
/// i přijaté faktury, s uhrazenou a zbývající částkou.
/// </summary>
public record DokladRadek(
    int InvoiceId, bool IsIssued, string CisloFaktury, string? Partner,
    DateTime? DatumVydani, DateTime? DatumSplatnosti,
    decimal Zaklad, decimal Dph, decimal Celkem, decimal Zaplaceno, decimal Zbyva,
    string MenaKod, decimal? Kurz, string? Stav)
{
    public static DokladRadek Z(FakturaVydana f) => new(
        f.Id, true, f.CisloFaktury, f.Adresar?.Nazev, f.DatumVydani, f.DatumSplatnosti,
        f.CenaCelBezDph, f.CenaCelDph, f.CenaCelSDph, f.CelkemZaplaceno, f.ZbyvaZaplatit, f.MenaKod, f.Kurz, f.Stav);

    public static DokladRadek Z(FakturaPrijata f) => new(
        f.Id, false, f.CisloFaktury, f.Adresar?.Nazev, f.DatumVydani, f.DatumSplatnosti,
        f.CenaCelBezDph, f.CenaCelDph, f.CenaCelSDph, f.CelkemZaplaceno, f.ZbyvaZaplatit, f.MenaKod, f.Kurz, f.Stav);

    public bool JeZruseny => Stav == StavFaktury.Zruseno;

    /// <summary>Nezaplacený a nezrušený doklad.</summary>
    public bool JeNezaplaceny => Zbyva > 0 && !JeZruseny;

    public bool PoSplatnosti => JeNezaplaceny && DatumSplatnosti?.Date < DateTime.Today;
}

/// <summary>
/// Součty dokladů v Kč: počet, základ, DPH, celkem, zaplaceno a nezaplaceno.
/// </summary>
public record SouhrnDokladu(int Pocet, decimal Zaklad, decimal Dph, decimal Celkem, decimal Zaplaceno, decimal Nezaplaceno)
{
    /// <summary>
    /// Zrušené doklady se nepočítají. Cizí měna se přepočte kurzem dokladu; doklad v cizí měně
    /// bez kurzu se počítá jen do počtu.
    /// </summary>
    public static SouhrnDokladu Z(IEnumerable<DokladRadek> doklady)
    {
        var platne = doklady.Where(d => !d.JeZruseny).ToList();
        decimal Kc(Func<DokladRadek, decimal> castka) =>
            platne.Sum(d => MenaPrepocet.NaKc(castka(d), d.MenaKod, d.Kurz) ?? 0);
        return new SouhrnDokladu(platne.Count, Kc(d => d.Zaklad), Kc(d => d.Dph), Kc(d => d.Celkem),
            Kc(d => d.Zaplaceno), Kc(d => d.Zbyva));
    }
}
