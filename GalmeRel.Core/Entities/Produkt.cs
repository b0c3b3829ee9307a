using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Entities;

public class Produkt
{
    public int Id { get; set; }

    public string Nazev { get; set; } = string.Empty;
    public string? Popis { get; set; }
    public string? Kod { get; set; }
    public string? Ean { get; set; }

    // FK na Kategorie / Adresar
    public int? KategorieId { get; set; }
    public int? DodavatelId { get; set; }

    // Ceny
    public decimal CenaBezDph { get; set; }
    public decimal CenaSDph { get; set; }
    /// <summary>
    /// NakupniCena drives Marze, MarzeProc and SkladovaHodnota. With CenaBezDph 150 and NakupniCena
    /// 100, MarzeProc is 50.0. A purchase price of 0 or less gives MarzeProc 0.
    /// </summary>
    public decimal NakupniCena { get; set; }

    // Sklad / zásoby
    public decimal SkladoveMnozstvi { get; set; } = 0;
    /// <summary>
    /// JePodMinimem applies only to goods, and only when this minimum is above 0. A minimum of 0
    /// disables the check.
    /// </summary>
    public decimal MinimalniMnozstvi { get; set; } = 0;

    // MJ
    public string MjTyp { get; set; } = "ks";

    // DPH sazba
    public int DphPr { get; set; } = 21;

    // Typ / stav
    public ProduktTyp Typ { get; set; } = ProduktTyp.Zbozi;
    public bool IsActive { get; set; } = true;

    public string? Poznamka { get; set; }

    public DateTime? DatumVytvoreni { get; set; }
    public DateTime? DatumUpravy { get; set; }

    // Navigační vlastnosti
    public Kategorie? Kategorie { get; set; }
    public Adresar? Dodavatel { get; set; }

    // Computed properties (nemapují se do DB)

    /// <summary>Marže Kč = cena bez DPH − nákupní cena.</summary>
    public decimal Marze => CenaBezDph - NakupniCena;

    /// <summary>Marže % = Marže / NakupniCena × 100. 0 pokud NakupniCena = 0.</summary>
    public decimal MarzeProc => NakupniCena > 0
        ? Math.Round((CenaBezDph - NakupniCena) / NakupniCena * 100, 1)
        : 0;

    /// <summary>SkladovaHodnota = množství × nákupní cena.</summary>
    public decimal SkladovaHodnota => SkladoveMnozstvi * NakupniCena;

    /// <summary>JePodMinimem = typ je zboží, minimum je nastaveno a množství je pod ním.</summary>
    public bool JePodMinimem => Typ == ProduktTyp.Zbozi
        && MinimalniMnozstvi > 0
        && SkladoveMnozstvi < MinimalniMnozstvi;
}
