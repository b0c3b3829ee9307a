/*
 * Supplier invoice entity: header dates, totals, currency and payment symbols, with item lines in
 * Polozky and any number of payments in Platby. CelkemZaplaceno and ZbyvaZaplatit are computed on
 * each read from Platby and CenaCelSDph. They hold no state of their own, so they reflect only the
 * payments currently loaded into the collection.
 */
namespace GalmeRel.Core.Entities;

/// <summary>
/// Přijatá faktura – od dodavatele (nákupní doklad).
/// </summary>
public class FakturaPrijata
{
    public int Id { get; set; }

    /// <summary>Číslo faktury od dodavatele.</summary>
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
    /// Gross total used by the payment properties, which cap and subtract against it; the net and
    /// VAT fields play no part there.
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

    // Navigační vlastnosti
    public FirmaInfo? FirmaInfo { get; set; }
    public Adresar? Adresar { get; set; }
    public ICollection<SkladZboziPrijata> Polozky { get; set; } = new List<SkladZboziPrijata>();
    /// <summary>
    /// Starts as an empty list, and a null collection counts as nothing paid. Example: a total of
    /// 1000 with payments 600, 700 and -50 gives paid = min(1300, 1000) = 1000, with nothing left
    /// to pay. A negative total floors the cap at 0, so both paid and remaining come out as 0.
    /// </summary>
    public ICollection<FakturaPrijataPlatba> Platby { get; set; } = new List<FakturaPrijataPlatba>();

    /// <summary>Součet kladných plateb, nejvýš do celkové částky faktury. Null se bere jako 0.</summary>
    public decimal CelkemZaplaceno => Math.Min(Platby?.Where(p => p.Zaplaceno > 0).Sum(p => p.Zaplaceno) ?? 0, Math.Max(0, CenaCelSDph));

    /// <summary>Zbývá doplatit, min 0.</summary>
    public decimal ZbyvaZaplatit => Math.Max(0, CenaCelSDph - CelkemZaplaceno);
}
