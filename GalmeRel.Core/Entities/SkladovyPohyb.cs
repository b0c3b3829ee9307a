/*
 * Stock movement of a single product. TypPohybu is free text that defaults to "Příjem", Datum
 * defaults to the local time at creation, and an issued invoice may optionally be linked.
 */
namespace GalmeRel.Core.Entities;

/// <summary>
/// Skladový pohyb - příjem nebo výdej.
/// </summary>
public class SkladovyPohyb
{
    public int Id { get; set; }
    public int ProduktId { get; set; }
    public string TypPohybu { get; set; } = "Příjem";
    public decimal Mnozstvi { get; set; }
    public decimal? CenaZaJednotku { get; set; }
    public DateTime Datum { get; set; } = DateTime.Now;
    public string? Poznamka { get; set; }
    public int? FakturaVydanaId { get; set; }

    // Navigační vlastnost
    public Produkt? Produkt { get; set; }
}
