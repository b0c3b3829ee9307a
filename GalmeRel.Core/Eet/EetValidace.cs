/*
 * Checks an EetTrzba before a message is built and collects the outcome in an EetValidace.
 * Zkontrolovat runs every field check without stopping, adding hard failures to Chyby and softer
 * findings to Varovani. Only Chyby decides JePlatna, and EetZprava.Sestavit throws
 * EetValidaceException carrying those errors when the result is invalid. The public predicates
 * such as JePlatneEic can also check a single field on their own.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GalmeRel.Core.Eet;

public sealed class EetValidace
{
    public List<string> Chyby { get; } = new();
    public List<string> Varovani { get; } = new();
    /// <summary>
    /// Warnings never make the result invalid; only an empty Chyby list counts.
    /// </summary>
    public bool JePlatna => Chyby.Count == 0;
}

public sealed class EetValidaceException : Exception
{
    /// <summary>
    /// The exception message joins all errors with spaces into one text, while Chyby keeps them as
    /// separate items.
    /// </summary>
    public EetValidaceException(IReadOnlyList<string> chyby)
        : base("E-tržba neprošla kontrolou: " + string.Join(" ", chyby))
    {
        Chyby = chyby;
    }

    public IReadOnlyList<string> Chyby { get; }
}

/// <summary>
/// Vstupní kontroly e-tržby před sestavením zprávy.
/// </summary>
public static class EetValidator
{
    private static readonly Regex MaskaUuid = new(
        @"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[1-5][0-9a-fA-F]{3}-[89abAB][0-9a-fA-F]{3}-[0-9a-fA-F]{12}$",
        RegexOptions.CultureInvariant);

    private static readonly Regex MaskaEic = new(@"^CZ[0-9]{8,10}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// No leading zero and at most nine digits gives the range 1 to 999999999, so "0" and "012"
    /// fail.
    /// </summary>
    private static readonly Regex MaskaJednotky = new(@"^[1-9][0-9]{0,8}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The cash register mask and the sequence number mask allow the same characters and differ
    /// only in maximum length, 20 versus 25; an empty string fails both.
    /// </summary>
    private static readonly Regex MaskaPokladny = new(@"^[0-9a-zA-Z\.,:;/#\-_ ]{1,20}$", RegexOptions.CultureInvariant);

    private static readonly Regex MaskaPoradCis = new(@"^[0-9a-zA-Z\.,:;/#\-_ ]{1,25}$", RegexOptions.CultureInvariant);

    public static readonly TimeSpan MaxPredstih = TimeSpan.FromHours(2);
    public const int MaxStariLet = 2;

    public static bool JePlatneEic(string? eic) => eic is not null && MaskaEic.IsMatch(eic);

    public static bool JePlatnaJednotka(string? id) => id is not null && MaskaJednotky.IsMatch(id);

    public static bool JePlatnaPokladna(string? id) => id is not null && MaskaPokladny.IsMatch(id);

    public static bool JePlatnePoradoveCislo(string? cislo) => cislo is not null && MaskaPoradCis.IsMatch(cislo);

    /// <summary>
    /// Platné ID jednotky s aspoň dvěma číslicemi, jehož poslední číslice je 1–4.
    /// </summary>
    public static bool MaJednotkaTvarZDis(string? id) =>
        JePlatnaJednotka(id) && id!.Length >= 2 && id[^1] is >= '1' and <= '4';

    /// <summary>
    /// Every check runs whatever the earlier ones found, so one call reports all problems at once.
    /// </summary>
    public static EetValidace Zkontrolovat(EetTrzba t)
    {
        var v = new EetValidace();

        // A null UUID is matched as an empty string, so it lands in Chyby instead of throwing.
        if (!MaskaUuid.IsMatch(t.UuidZpravy ?? ""))
            v.Chyby.Add("UUID zprávy nemá tvar podle RFC 9562 (verze 1–5, varianta 8/9/A/B).");

        if (!JePlatneEic(t.EicPopl))
            v.Chyby.Add("EIČ poplatníka musí mít tvar CZ a 8 až 10 číslic (např. CZ12345678).");

        // The delegating EIČ is optional and is checked only when present; a valid one equal to
        // EicPopl is only a warning.
        if (t.EicPoverujiciho is not null)
        {
            if (!JePlatneEic(t.EicPoverujiciho))
                v.Chyby.Add("EIČ pověřujícího poplatníka musí mít tvar CZ a 8 až 10 číslic, nebo se neuvádí vůbec.");
            else if (t.EicPoverujiciho == t.EicPopl)
                v.Varovani.Add("EIČ pověřujícího se shoduje s EIČ poplatníka.");
        }

        if (!JePlatnaJednotka(t.IdJednotky))
            v.Chyby.Add("ID evidenční jednotky musí být číslo 1 až 999 999 999 bez úvodní nuly.");
        else if (!MaJednotkaTvarZDis(t.IdJednotky))
            v.Varovani.Add("ID evidenční jednotky nemá tvar z DIS+ (aspoň dvě číslice, poslední 1–4).");

        if (!JePlatnaPokladna(t.IdPokl))
            v.Chyby.Add("Označení pokladního zařízení: 1 až 20 znaků, jen písmena bez diakritiky, číslice, mezera a . , : ; / # - _");

        if (!JePlatnePoradoveCislo(t.PoradCis))
            v.Chyby.Add("Pořadové číslo tržby: 1 až 25 znaků, jen písmena bez diakritiky, číslice, mezera a . , : ; / # - _");

        ZkontrolovatCastku(v, "Celková částka tržby", t.CelkTrzba);
        if (t.UrcenoCerpZuct is { } urceno) ZkontrolovatCastku(v, "Částka určená k čerpání", urceno);
        if (t.CerpZuct is { } cerpano) ZkontrolovatCastku(v, "Částka čerpání", cerpano);

        // The time-range warnings need both timestamps, so they are skipped when either is unset.
        // Example: sent at 10:00 and sale stamped 12:30 on the same day is 2.5 hours ahead, which
        // gives a warning.
        if (t.DatTrzby == default)
            v.Chyby.Add("Chybí datum a čas tržby.");
        else if (t.DatOdesl != default)
        {
            if (t.DatTrzby - t.DatOdesl > MaxPredstih)
                v.Varovani.Add("Datum a čas tržby je víc než 2 hodiny v budoucnosti.");
            // AddYears(-2) moves the send date back two calendar years, and a sale earlier than
            // that is flagged.
            if (t.DatTrzby < t.DatOdesl.AddYears(-MaxStariLet))
                v.Varovani.Add("Datum a čas tržby je starší než 2 roky.");
        }

        if (t.DatOdesl == default)
            v.Chyby.Add("Chybí datum a čas odeslání zprávy.");

        return v;
    }

    private static void ZkontrolovatCastku(EetValidace v, string nazev, decimal hodnota)
    {
        // Rounding to two places changes a value only if it has more decimal places: 12.345 rounds
        // to a different value and fails, while 12.50 stays equal and passes.
        if (decimal.Round(hodnota, 2) != hodnota)
        {
            v.Chyby.Add(nazev + " smí mít nejvýš dvě desetinná místa.");
            // Returning here keeps one amount from producing two errors.
            return;
        }
        // The bound comes from EetFormat.HraniceCastky and also applies to negative amounts
        // through Abs; a value exactly equal to the bound fails.
        if (decimal.Abs(hodnota) >= EetFormat.HraniceCastky)
            v.Chyby.Add(nazev + " musí být v absolutní hodnotě menší než 100 milionů Kč.");
    }
}
