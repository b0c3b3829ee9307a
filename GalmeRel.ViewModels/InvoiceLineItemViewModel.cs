/*
 * Represents one editable invoice line and converts it into stored item entities. Changing the
 * quantity, net unit price or VAT rate raises PropertyChanged for Vysledek, and VatCalculator
 * recomputes Vysledek on every read. NacistZ fills the fields from a stored item. NaSkladZbozi and
 * NaSkladZboziPrijata copy the fields, plus the computed unit and total amounts, into a new
 * entity.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;

namespace GalmeRel.ViewModels;

/// <summary>
/// Jeden řádek položky v editoru dokladu. Částky řádku počítá VatCalculator z ceny bez DPH;
/// změna množství, ceny nebo sazby vyvolá PropertyChanged, na který editor přepočte součty.
/// </summary>
public partial class InvoiceLineItemViewModel : ObservableObject
{
    private readonly VatCalculator _vatCalculator;

    [ObservableProperty]
    private string? _nazevZbozi;

    [ObservableProperty]
    private string? _kategorie;

    /// <summary>
    /// Default unit; the editor replaces it with the unit from settings when it creates a line.
    /// </summary>
    [ObservableProperty]
    private string? _mjTyp = "ks";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Vysledek))]
    private decimal _mjMnozstvi = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Vysledek))]
    private decimal _mjCenaBez;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Vysledek))]
    private int _dphPr;

    public InvoiceLineItemViewModel(VatCalculator vatCalculator)
    {
        _vatCalculator = vatCalculator;
    }

    /// <summary>Cena za jednotku a celkem (bez DPH, DPH, s DPH), zaokrouhlená na haléře.</summary>
    public VatResult Vysledek => _vatCalculator.CalculateFromNet(MjCenaBez, MjMnozstvi, DphPr);

    public void NacistZ(SkladZbozi p) =>
        Nacist(p.NazevZbozi, p.Kategorie, p.MjTyp, p.MjMnozstvi, p.MjCenaBez, p.DphPr);

    public void NacistZ(SkladZboziPrijata p) =>
        Nacist(p.NazevZbozi, p.Kategorie, p.MjTyp, p.MjMnozstvi, p.MjCenaBez, p.DphPr);

    private void Nacist(string? nazev, string? kategorie, string? mj, decimal mnozstvi, decimal cenaBez, int dphPr)
    {
        NazevZbozi = nazev;
        Kategorie = kategorie;
        MjTyp = mj;
        // Each of these three assignments can raise a Vysledek change, so the editor may
        // recalculate its totals up to three times while loading one item.
        MjMnozstvi = mnozstvi;
        MjCenaBez = cenaBez;
        DphPr = dphPr;
    }

    public SkladZbozi NaSkladZbozi()
    {
        // Read once, so all stored amounts come from a single calculation.
        var v = Vysledek;
        return new SkladZbozi
        {
            NazevZbozi = NazevZbozi, Kategorie = Kategorie, MjTyp = MjTyp, MjMnozstvi = MjMnozstvi,
            MjCenaBez = v.UnitNet, MjCenaDph = v.UnitVat, MjCenaS = v.UnitGross, DphPr = DphPr,
            CelkemBez = v.TotalNet, CelkemDph = v.TotalVat, CelkemS = v.TotalGross
        };
    }

    /// <summary>
    /// Same as NaSkladZbozi, but for an item of a received invoice.
    /// </summary>
    public SkladZboziPrijata NaSkladZboziPrijata()
    {
        var v = Vysledek;
        return new SkladZboziPrijata
        {
            NazevZbozi = NazevZbozi, Kategorie = Kategorie, MjTyp = MjTyp, MjMnozstvi = MjMnozstvi,
            MjCenaBez = v.UnitNet, MjCenaDph = v.UnitVat, MjCenaS = v.UnitGross, DphPr = DphPr,
            CelkemBez = v.TotalNet, CelkemDph = v.TotalVat, CelkemS = v.TotalGross
        };
    }
}
