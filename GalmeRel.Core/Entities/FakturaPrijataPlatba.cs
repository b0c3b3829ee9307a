namespace GalmeRel.Core.Entities;

/// <summary>
/// Platba k přijaté faktuře — více plateb k jedné faktuře (zálohy, částečné, záloha+doplatek).
/// </summary>
public class FakturaPrijataPlatba
{
    public int Id { get; set; }

    public int FakturaPrijataId { get; set; }
    public DateTime? DatumZaplaceni { get; set; }
    /// <summary>
    /// Zero or negative amounts are stored but ignored by the invoice's CelkemZaplaceno sum.
    /// </summary>
    public decimal Zaplaceno { get; set; }
    public string? Poznamka { get; set; }

    public FakturaPrijata? Faktura { get; set; }
}
