/*
 * Invoice payment states, with an extra value marking advance invoices.
 */
namespace GalmeRel.Core.Enums;

public enum InvoiceStatus
{
    Nezaplaceno = 0,
    Zaplaceno = 1,
    CastecneZaplaceno = 2,
    Zruseno = 3,
    /// <summary>Zalohova faktura.</summary>
    ZalohovaFaktura = 4
}
