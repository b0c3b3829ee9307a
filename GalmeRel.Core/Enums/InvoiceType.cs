namespace GalmeRel.Core.Enums;

/// <summary>
/// Picks the direction of an invoice: Vydana for ones we send, Prijata for ones we receive.
/// </summary>
public enum InvoiceType
{
    Vydana = 0,    // Faktura zaslaná zákazníkovi
    Prijata = 1    // Faktura od dodavatele
}
