namespace GalmeRel.Core.Services;

/// <summary>
/// Konstanty stavu vystavené faktury.
/// </summary>
public static class StavFaktury
{
    public const string Nezaplaceno = "Nezaplaceno";
    public const string Zaplaceno = "Zaplaceno";
    public const string CastecneZaplaceno = "Částečně zaplaceno";
    public const string Zruseno = "Zrušeno";
    public const string ZalohovaFaktura = "Zálohová faktura";

    /// <summary>
    /// Stavy, které odvozuje výpočet z částky plateb (
    /// <see cref="ZPlateb"/>). Ostatní stavy jsou ruční a platby je nemění.
    /// </summary>
    public static bool JeOdvozenyZPlateb(string? stav) =>
        stav is null or "" or Nezaplaceno or Zaplaceno or CastecneZaplaceno;

    /// <summary>
    /// Stav odvozený z částky plateb: nic → Nezaplaceno, méně než částka
    /// faktury → Částečně zaplaceno, aspoň plná částka → Zaplaceno. U
    /// dobropisu (záporná částka) se stejně porovnává ve znaménkové řadě —
    /// vrácení peněz je ekvivalent zaplacení. Přeplatek (přes plnou částku)
    /// je Zaplaceno.
    /// </summary>
    public static string ZPlateb(decimal zaplaceno, decimal castkaSDph)
    {
        // Zero paid is always Nezaplaceno, even when the invoice amount is also zero.
        if (zaplaceno == 0) return Nezaplaceno;
        // The sign flip makes a credit note compare by magnitude. For an amount of -1000, a
        // payment of -1000 gives Zaplaceno and -400 gives Částečně zaplaceno.
        var znameno = castkaSDph < 0 ? -1m : 1m;
        return zaplaceno * znameno >= castkaSDph * znameno ? Zaplaceno : CastecneZaplaceno;
    }

    /// <summary>
    /// Stav faktury po změně její částky (úprava v editaci): dosud uložený
    /// stav, u něhož byly platby odvozené z částky, se přepočítá znovu —
    /// např. plně zaplacená faktura, jíž někdo zvýší částku, se stane
    /// částečně zaplacenou. Ruční stavy (Zrušeno, Zálohová faktura) se nemění.
    /// </summary>
    public static string PoZmeneCastky(string? soucasny, decimal zaplaceno, decimal castkaSDph) =>
        JeOdvozenyZPlateb(soucasny ?? "") ? ZPlateb(zaplaceno, castkaSDph) : soucasny ?? "";

    /// <summary>
    /// Stav a datum zaplacení podle plateb: u stavu Zaplaceno se bere datum
    /// platby (chybí-li, zůstane dosavadní datum), u Nezaplaceno se datum
    /// maže, jinak se ponechá. Ruční stavy se nemění.
    /// </summary>
    public static (string stav, DateTime? datumZaplaceni) PodlePlateb(
        string stav, DateTime? datumZaplaceni, decimal zaplaceno, decimal castkaSDph, DateTime? datumPlatby = null)
    {
        if (!JeOdvozenyZPlateb(stav))
            return (stav, datumZaplaceni);
        var novy = ZPlateb(zaplaceno, castkaSDph);
        // Zaplaceno takes the payment date and keeps the old date if none is given. Nezaplaceno
        // clears the date, and a partial payment keeps it.
        return (novy, novy == Zaplaceno ? datumPlatby ?? datumZaplaceni
            : novy == Nezaplaceno ? null : datumZaplaceni);
    }

    /// <summary>
    /// Faktura je zdanitelným plněním, pokud není zrušená ani zálohová
    /// (podle stavu ani podle typu dokladu).
    /// </summary>
    public static bool JeZdanitelnePlneni(string stav, string? dokladTyp) =>
        stav != Zruseno && stav != ZalohovaFaktura && dokladTyp != ZalohovaFaktura;

    /// <summary>Rozšíření <see cref="JeZdanitelnePlneni"/> pro EF dotazy.</summary>
    public static IQueryable<Entities.FakturaVydana> JenZdanitelnaPlneni(
        this IQueryable<Entities.FakturaVydana> faktury) =>
        faktury.Where(f => f.Stav != Zruseno && f.Stav != ZalohovaFaktura
                        && (f.DokladTyp == null || f.DokladTyp != ZalohovaFaktura));
}
