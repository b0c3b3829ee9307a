/*
 * Turns numeric EET error and warning codes into Czech user messages. A known code ignores the
 * server text. An unknown code falls back to a generic message with the server text appended when
 * it is non-blank.
 */
namespace GalmeRel.Core.Eet;

/// <summary>Popisy chybových a varovných kódů EET.</summary>
public static class EetKody
{
    /// <summary>
    /// For example, Chyba(99, "x") gives "Neznámá chyba 99: x", while Chyba(99) gives "Neznámá
    /// chyba 99.". EetOdpoved passes int.MinValue when the code is missing, which lands in this
    /// same fallback.
    /// </summary>
    public static string Chyba(int kod, string? textServeru = null) => kod switch
    {
        -1    => "Dočasná technická chyba na straně Finanční správy — tržba se odešle znovu automaticky.",
         0    => "Datovou zprávu v ověřovacím módu se podařilo zpracovat (nic se neevidovalo).",
         2    => "Kódování XML není platné (chyba programu — kontaktujte podporu Zaúčta).",
         3    => "Zpráva nevyhověla kontrole XML schématu (zkontrolujte EIČ, ID jednotky a označení pokladny).",
         4    => "Neplatný podpis zprávy — certifikát je neplatný, zneplatněný nebo nepatří k EET.",
         6    => "EIČ poplatníka má chybnou strukturu.",
         7    => "Datová zpráva je příliš velká.",
         8    => "Zpráva nebyla zpracována kvůli technické chybě nebo chybě dat.",
        var k => $"Neznámá chyba {k}" + (string.IsNullOrWhiteSpace(textServeru) ? "." : ": " + textServeru),
    };

    /// <summary>
    /// Warning codes are a separate numbering from error codes, so 2 or 4 here mean something else
    /// than in Chyba. For example, Varovani(3, null) yields "Varování 3.".
    /// </summary>
    public static string Varovani(int kod, string? textServeru = null) => kod switch
    {
        1 => "EIČ v zprávě se neshoduje s EIČ v certifikátu.",
        2 => "Chybný formát EIČ pověřujícího poplatníka.",
        4 => "Datum a čas tržby je novější než čas přijetí zprávy (zkontrolujte hodiny počítače).",
        5 => "Datum a čas tržby je výrazně v minulosti.",
        6 => "ID evidenční jednotky neodpovídá tvaru čísla přidělovaného v DIS+.",
        7 => "EIČ pověřujícího se shoduje s EIČ poplatníka.",
        var k => $"Varování {k}" + (string.IsNullOrWhiteSpace(textServeru) ? "." : ": " + textServeru),
    };
}

/// <summary>
/// Popis is recomputed from Kod and TextServeru on each read and is not stored.
/// </summary>
public sealed record EetVarovani(int Kod, string? TextServeru)
{
    public string Popis => EetKody.Varovani(Kod, TextServeru);
}
