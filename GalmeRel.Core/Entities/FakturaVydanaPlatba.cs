namespace GalmeRel.Core.Entities;

/// <summary>
/// Platba k vydané faktuře — více plateb k jedné faktuře (zálohy, částečné, záloha + doplatek).
/// </summary>
public class FakturaVydanaPlatba
{
    public int Id { get; set; }

    public int FakturaVydanaId { get; set; }
    public DateTime? DatumZaplaceni { get; set; }

    /// <summary>
    /// Only positive amounts count towards the invoice's CelkemZaplaceno. Zero or negative entries
    /// are kept but ignored.
    /// </summary>
    public decimal Zaplaceno { get; set; }

    public string? Poznamka { get; set; }

    public FakturaVydana? Faktura { get; set; }
}
