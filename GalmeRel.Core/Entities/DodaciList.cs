/*
 * Record with an optional number and issue date, plus an optional FakturaVydanaId key with its
 * Faktura navigation.
 */
using System;

namespace GalmeRel.Core.Entities;

public class DodaciList
{
    public int Id { get; set; }
    public string? CisloDodacihoListu { get; set; }
    public int? FakturaVydanaId { get; set; }
    public DateTime? DatumVydani { get; set; }

    // Navigation
    public FakturaVydana? Faktura { get; set; }
}
