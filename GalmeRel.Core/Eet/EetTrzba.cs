using System;

namespace GalmeRel.Core.Eet;

/// <summary>
/// Jedna e-tržba: atributy &lt;Hlavicka&gt; (uuid_zpravy, dat_odesl, prvni_zaslani, overeni)
/// i &lt;Data&gt; (eic_popl ... cerp_zuct) v jednom plochém modelu.
/// </summary>
public sealed record EetTrzba
{
    // Hlavicka
    public string UuidZpravy { get; init; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Left at default, this makes validation fail with a missing send time.
    /// </summary>
    public DateTimeOffset DatOdesl { get; init; }
    /// <summary>
    /// Defaults to a first send; a resend must set it to false explicitly.
    /// </summary>
    public bool PrvniZaslani { get; init; } = true;
    public bool Overeni { get; init; }

    // Data
    /// <summary>EIČ poplatníka.</summary>
    public string EicPopl { get; init; } = string.Empty;
    /// <summary>
    /// EIČ pověřujícího poplatníka; neuvádí se, je-li null.
    /// </summary>
    public string? EicPoverujiciho { get; init; }
    /// <summary>
    /// Atribut povereni_vice_popl; neuvádí se, je-li null.
    /// </summary>
    public bool? PovereniVicePopl { get; init; }
    /// <summary>
    /// Empty defaults fail validation, so these must always be filled in.
    /// </summary>
    public string IdJednotky { get; init; } = string.Empty;
    public string IdPokl { get; init; } = string.Empty;
    public string PoradCis { get; init; } = string.Empty;
    public DateTimeOffset DatTrzby { get; init; }
    public decimal CelkTrzba { get; init; }
    public decimal? UrcenoCerpZuct { get; init; }
    public decimal? CerpZuct { get; init; }

    /// <summary>
    /// Jednoznačný kód e-tržby: EIČ, jednotka, pokladna, pořadové číslo, datum a částka
    /// oddělené znakem '|'.
    /// </summary>
    public string JednoznacnyKod()
    {
        // Uses the same date and amount formatting as the message, so the code matches the sent
        // values; a '|' inside the till or number field would be indistinguishable from a
        // separator.
        return string.Join("|",
            EicPopl,
            IdJednotky,
            IdPokl,
            PoradCis,
            EetFormat.Datum(DatTrzby),
            EetFormat.Castka(CelkTrzba));
    }
}
