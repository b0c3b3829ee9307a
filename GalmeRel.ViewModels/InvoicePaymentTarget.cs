namespace GalmeRel.ViewModels;

/// <summary>
/// Položka v Combo "Vystavit fakturu dle zálohy" — jedna vystavená/zaplacená faktura
/// proti které lze vytvořit daňový doklad k přijaté platbě.
/// </summary>
public class InvoicePaymentTarget
{
    public int InvoiceId { get; set; }
    public string Label { get; set; } = "";
    public bool IsIssued { get; set; }
    /// <summary>
    /// The amount still outstanding on this invoice, which a received payment can settle.
    /// </summary>
    public decimal RemainingAmount { get; set; }
}
