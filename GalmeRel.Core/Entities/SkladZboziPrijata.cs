/*
 * One item line of a received invoice, linked through the nullable FakturaPrijataId. Unit prices
 * and line totals are stored values and are not computed here from quantity and DphPr. Kategorie
 * is a plain string, not a link to the Kategorie entity.
 */
namespace GalmeRel.Core.Entities;

/// <summary>
/// Řádek položky k přijaté faktuře.
/// </summary>
public class SkladZboziPrijata
{
    public int Id { get; set; }

    public int? FakturaPrijataId { get; set; }

    public string? NazevZbozi { get; set; }
    public string? Kategorie { get; set; }
    public string? MjTyp { get; set; }
    public decimal MjMnozstvi { get; set; }
    public decimal MjCenaBez { get; set; }
    public decimal MjCenaDph { get; set; }
    public decimal MjCenaS { get; set; }
    public int DphPr { get; set; }
    public decimal CelkemBez { get; set; }
    public decimal CelkemDph { get; set; }
    public decimal CelkemS { get; set; }

    // Navigační vlastnost
    public FakturaPrijata? Faktura { get; set; }
}
