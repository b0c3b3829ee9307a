/*
 * Issued invoice entity, laid out like the received one but with SkladZbozi item lines, an
 * optional link to an original document for a credit note or corrective document, and an EET
 * status text. Paid and remaining amounts are computed on each read from Platby against
 * CenaCelSDph. Only payments above zero count, and the paid sum is capped at the total, which is
 * itself floored at zero.
 */
namespace GalmeRel.Core.Entities;

/// <summary>
/// Vydaná faktura – pro odběratele (vystavený doklad).
/// </summary>
public class FakturaVydana
{
    public int Id { get; set; }

    public string CisloFaktury { get; set; } = string.Empty;

    public DateTime? DatumVydani { get; set; }
    public DateTime? DatumUzdp { get; set; }
    public DateTime? DatumSplatnosti { get; set; }
    public DateTime? DatumZaplaceni { get; set; }
    public DateTime? DatumZalohy { get; set; }
    public DateTime? DatumReklamace { get; set; }
    public DateTime? DatumZruseni { get; set; }

    public string? UctujeFy { get; set; }
    public int? FirmaInfoId { get; set; }
    public int? KodAdresare { get; set; }
    public string? Text { get; set; }
    public string? Stav { get; set; }

    public decimal CenaCelBezDph { get; set; }
    public decimal CenaCelDph { get; set; }
    /// <summary>
    /// Gross total that the payment sums are capped at and subtracted from; the net and VAT totals
    /// are not used by those properties.
    /// </summary>
    public decimal CenaCelSDph { get; set; }

    public string MenaKod { get; set; } = "CZK";
    public string? Platba { get; set; }
    public string? FakturaPred { get; set; }
    public int? FakturaCislo { get; set; }
    public string? FakturaPo { get; set; }
    public string? Ostatni1 { get; set; }
    public string? Ostatni2 { get; set; }
    public string? Ostatni3 { get; set; }
    public string? DokladTyp { get; set; }

    // DPH rozšíření
    public string? FormaUhrady { get; set; }
    public string? TextZakonaZaklad { get; set; }
    public bool PrenesenaDanPovinnost { get; set; } = false;
    public string? KodPredmetuPlneni { get; set; }
    public decimal? Kurz { get; set; }

    // Platební symboly
    public string? KonstantniSymbol { get; set; }
    public string? VariabilniSymbol { get; set; }
    public string? SpecifickySymbol { get; set; }

    // Dobropis / opravný daňový doklad
    public int? PuvodniDokladId { get; set; }
    public string? DuvodOpravy { get; set; }
    /// <summary>
    /// Reference to another issued invoice, the one that a credit note or corrective document
    /// amends. It sits alongside PuvodniDokladId, and DuvodOpravy holds the reason.
    /// </summary>
    public FakturaVydana? PuvodniDoklad { get; set; }

    /// <summary>EET – text stavu.</summary>
    public string? EetStavText { get; set; }

    // Navigační vlastnosti
    public FirmaInfo? FirmaInfo { get; set; }
    public Adresar? Adresar { get; set; }
    /// <summary>
    /// Item lines start as an empty list. Example for the payment properties: a total of 500 with
    /// payments 200 and 0 gives paid 200 and remaining 300, because the zero payment is skipped.
    /// </summary>
    public ICollection<SkladZbozi> Polozky { get; set; } = new List<SkladZbozi>();

    /// <summary>Splátkový kalendář vystaveného dokladu.</summary>
    public ICollection<FakturaVydanaPlatba> Platby { get; set; } = new List<FakturaVydanaPlatba>();

    /// <summary>Kolik skutečně přišlo — součet plateb s kladnou částkou, nejvýš celková částka faktury.</summary>
    public decimal CelkemZaplaceno => Math.Min(Platby?.Where(p => p.Zaplaceno > 0).Sum(p => p.Zaplaceno) ?? 0, Math.Max(0, CenaCelSDph));

    /// <summary>Zbývá doplatit, min 0.</summary>
    public decimal ZbyvaZaplatit => Math.Max(0, CenaCelSDph - CelkemZaplaceno);
}
