using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Eet;

/// <summary>
/// Fronta účtenek EET — opakované odesílání a promítnutí výsledků do uložených záznamů.
/// </summary>
public static class EetFronta
{
    private static readonly TimeSpan[] Odstupy =
    {
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1)
    };

    /// <summary>
    /// Odstup dalšího pokusu podle počtu dosavadních pokusů; po vyčerpání řady zůstává poslední.
    /// </summary>
    public static TimeSpan OdstupPoPokusech(int pokusy)
    {
        // Pokusy 0 or 1 gives 1 minute, 3 gives 5 minutes, and 6 or more gives 1 hour.
        return Odstupy[Math.Clamp(pokusy - 1, 0, Odstupy.Length - 1)];
    }

    public static bool JeVeFronte(EetStav stav)
        => stav is EetStav.Ceka or EetStav.Nedoruceno;

    /// <summary>Je ve frontě a čas dalšího pokusu už nastal (nebo není určen).</summary>
    public static bool MaSeOdeslat(EetTrzbaZaznam z, DateTime nyniUtc)
        => JeVeFronte(z.Stav) && (z.DalsiPokusUtc == null || z.DalsiPokusUtc <= nyniUtc);

    /// <summary>
    /// Lhůta pro dodatečné odeslání tržby, počítaná od data tržby.
    /// </summary>
    public static readonly TimeSpan LhutaDodatecnehoOdeslani = TimeSpan.FromHours(48);

    /// <summary>
    /// A sale at 10:00 UTC checked at 10:00 UTC the next day leaves 24 hours. A negative result
    /// means the deadline has passed.
    /// </summary>
    public static TimeSpan ZbyvaDoLhuty(EetTrzbaZaznam z, DateTime nyniUtc) => z.DatTrzby.UtcDateTime + LhutaDodatecnehoOdeslani - nyniUtc;

    /// <summary>Záznam je stále ve frontě, ale lhůta pro odeslání už uplynula.</summary>
    public static bool JePoLhute(EetTrzbaZaznam z, DateTime nyniUtc) => JeVeFronte(z.Stav) && ZbyvaDoLhuty(z, nyniUtc) < TimeSpan.Zero;

    /// <summary>Nové datum odeslání i UUID při každém pokusu.</summary>
    public static EetTrzba SestavitZpravu(EetTrzbaZaznam z, DateTimeOffset nyni) => new()
    {
        UuidZpravy = Guid.NewGuid().ToString(),
        DatOdesl = nyni,
        PrvniZaslani = z.Pokusy == 0,
        Overeni = z.OverovaciMod,
        EicPopl = z.EicPopl,
        IdJednotky = z.IdJednotky,
        IdPokl = z.IdPokl,
        PoradCis = z.PoradCis,
        DatTrzby = z.DatTrzby,
        CelkTrzba = z.CelkTrzba
    };

    /// <summary>
    /// Promítnutí výsledku pokusu do uložené položky.
    /// </summary>
    public static void Zpracovat(EetTrzbaZaznam z, EetTrzba zprava, EetVysledek vysledek, DateTime nyniUtc)
    {
        // The count is raised before the switch, so the first failed attempt schedules the retry
        // with Pokusy 1, which is 1 minute.
        z.Pokusy++;
        z.PosledniPokusUtc = nyniUtc;
        z.UuidZpravy = zprava.UuidZpravy;
        z.GlobalTransactionId = vysledek.GlobalTransactionId;
        // Warnings are replaced on every attempt and cleared when the response has none.
        z.Varovani = vysledek.Odpoved?.Varovani is { Count: > 0 } v
            ? string.Join(Environment.NewLine, v.Select(x => x.Popis))
            : null;

        switch (vysledek.Typ)
        {
            case EetVysledekTyp.Potvrzeno:
                z.Stav = EetStav.Evidovano;
                // A confirmed result is expected to carry a response.
                z.Pok = vysledek.Odpoved!.Pok;
                z.OdeslanoUtc = nyniUtc;
                z.DalsiPokusUtc = null;
                z.KodChyby = null;
                z.TextChyby = null;
                break;
            case EetVysledekTyp.OverovaciModOk:
                z.Stav = EetStav.Overeno;
                z.OdeslanoUtc = nyniUtc;
                z.DalsiPokusUtc = null;
                // Code 0 with the gateway text marks a verification-only success, which is not an
                // evidence record.
                z.KodChyby = 0;
                z.TextChyby = vysledek.Popis;
                break;
            case EetVysledekTyp.Odmitnuto:
                z.Stav = EetStav.Odmitnuto;
                z.DalsiPokusUtc = null;
                z.KodChyby = vysledek.Odpoved?.KodChyby;
                z.TextChyby = vysledek.Popis;
                break;
            default:
                z.Stav = EetStav.Nedoruceno;
                // Only this branch keeps the record in the queue, and the next attempt is due
                // after the backoff delay.
                z.DalsiPokusUtc = nyniUtc + OdstupPoPokusech(z.Pokusy);
                z.KodChyby = vysledek.Odpoved?.KodChyby;
                z.TextChyby = vysledek.Popis;
                break;
        }
    }

    /// <summary>
    /// Zpráva s chybnými údaji se neodesílá ani neopakuje; záznam se označí jako odmítnutý.
    /// </summary>
    public static void OznacitChybneUdaje(EetTrzbaZaznam z, IEnumerable<string> chyby)
    {
        // Invalid data leaves Pokusy unchanged and takes the record out of the queue.
        z.Stav = EetStav.Odmitnuto;
        z.DalsiPokusUtc = null;
        z.KodChyby = null;
        z.TextChyby = string.Join(" ", chyby);
    }

    public static string PopisStavu(EetStav stav) => stav switch
    {
        EetStav.Ceka => "čeká na odeslání",
        EetStav.Nedoruceno => "nedoručeno, odesílá se znovu",
        EetStav.Evidovano => "zaevidováno",
        EetStav.Odmitnuto => "odmítnuto",
        EetStav.Overeno => "jen ověřeno (ověřovací mód, NEZAEVIDOVÁNO)",
        EetStav.Zruseno => "zrušeno",
        _ => stav.ToString()
    };

    public static string TextStavu(EetStav stav) => stav switch
    {
        EetStav.Evidovano => "EET ✓",
        EetStav.Ceka => "EET čeká",
        EetStav.Nedoruceno => "EET neodesláno",
        EetStav.Odmitnuto => "EET chyba",
        EetStav.Overeno => "EET ověř.",
        _ => string.Empty
    };
}
