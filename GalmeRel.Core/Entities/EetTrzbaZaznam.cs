/*
 * Stores one sale reported to EET with the values sent, the reply or error returned, and retry
 * bookkeeping. Each row belongs to a FirmaInfo and may point to an issued invoice and to one of
 * its payments.
 */
using System;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Eet;

namespace GalmeRel.Core.Entities;

public class EetTrzbaZaznam
{
    public int Id { get; set; }
    public int FirmaInfoId { get; set; }
    public int? FakturaVydanaId { get; set; }
    public int? FakturaVydanaPlatbaId { get; set; }

    // Data, ktera byla v okamziku prodeje odeslana.
    public string EicPopl { get; set; } = string.Empty;
    public string IdJednotky { get; set; } = string.Empty;
    public string IdPokl { get; set; } = string.Empty;
    public string PoradCis { get; set; } = string.Empty;
    public string? CisloDokladu { get; set; }
    /// <summary>
    /// DatTrzby keeps its UTC offset, while the bookkeeping times below are plain DateTime values
    /// named as UTC.
    /// </summary>
    public DateTimeOffset DatTrzby { get; set; }
    public decimal CelkTrzba { get; set; }
    public EetProstredi Prostredi { get; set; }
    public bool OverovaciMod { get; set; }

    // Navratova data od EET (potvrzeni nebo chyba).
    public EetStav Stav { get; set; }
    public string? UuidZpravy { get; set; }
    public string? Pok { get; set; }
    /// <summary>
    /// KodTrzby starts as an empty string, unlike the other reply fields, which stay null until
    /// filled.
    /// </summary>
    public string KodTrzby { get; set; } = string.Empty;
    public int? KodChyby { get; set; }
    public string? TextChyby { get; set; }
    public string? Varovani { get; set; }
    public string? GlobalTransactionId { get; set; }

    // Pomocne pole pro opakovane odeslani: pocet pokusu a casy pokusu.
    public int Pokusy { get; set; }
    public DateTime VytvorenoUtc { get; set; }
    public DateTime? PosledniPokusUtc { get; set; }
    public DateTime? OdeslanoUtc { get; set; }
    public DateTime? DalsiPokusUtc { get; set; }
}
