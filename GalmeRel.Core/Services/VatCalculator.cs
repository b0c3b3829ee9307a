namespace GalmeRel.Core.Services;

public class VatCalculator
{
    /// <summary>
    /// Z ceny bez DPH spočítá netto, DPH a brutto za jednotku i celkem,
    /// zaokrouhleně na haléře.
    /// </summary>
    public VatResult CalculateFromNet(decimal netUnitPrice, decimal quantity, int vatRatePercent)
    {
        // The unit price is rounded first, and everything after builds on the rounded value.
        var unitNet = Haler(netUnitPrice);
        var unitVat = Haler(unitNet * vatRatePercent / 100m);
        var unitGross = unitNet + unitVat;

        // The total VAT comes from the rounded total net, not from unit VAT × quantity, so the two
        // can differ by hellers. For example, 100 net × 3 at 21 % gives 300 net, 63 VAT and 363
        // gross.
        var totalNet = Haler(unitNet * quantity);
        var totalVat = Haler(totalNet * vatRatePercent / 100m);
        var totalGross = totalNet + totalVat;

        return new VatResult(unitNet, unitVat, unitGross, totalNet, totalVat, totalGross);
    }

    /// <summary>
    /// Z ceny s DPH spočítá netto, DPH a brutto za jednotku i celkem,
    /// zaokrouhleně na haléře.
    /// </summary>
    public VatResult CalculateFromGross(decimal grossUnitPrice, decimal quantity, int vatRatePercent)
    {
        // The VAT share of a gross price is rate / (100 + rate). For 21 %, 121 gross gives 21.00
        // VAT and 100.00 net.
        var rateCoef = vatRatePercent / (100m + vatRatePercent);
        var unitGross = Haler(grossUnitPrice);
        var unitVat = Haler(unitGross * rateCoef);
        // Net is the remainder, so net + VAT always equals the rounded gross exactly.
        var unitNet = unitGross - unitVat;

        var totalGross = Haler(unitGross * quantity);
        var totalVat = Haler(totalGross * rateCoef);
        var totalNet = totalGross - totalVat;

        return new VatResult(unitNet, unitVat, unitGross, totalNet, totalVat, totalGross);
    }

    /// <summary>
    /// Sečte netto, DPH a brutto položek a součty zaokrouhlí na haléře.
    /// </summary>
    public (decimal Net, decimal Vat, decimal Gross) SumLineItems(IEnumerable<(decimal Net, decimal Vat, decimal Gross)> items)
    {
        decimal n = 0, v = 0, g = 0;
        // The items are summed unrounded and rounded once at the end. An empty sequence gives
        // three zeros.
        foreach (var (net, vat, gross) in items) { n += net; v += vat; g += gross; }
        return (Haler(n), Haler(v), Haler(g));
    }

    /// <summary>
    /// Half a heller rounds away from zero: 0.005 becomes 0.01 and -0.005 becomes -0.01.
    /// </summary>
    public static decimal Haler(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
