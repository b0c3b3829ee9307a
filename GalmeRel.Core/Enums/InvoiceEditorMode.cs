namespace GalmeRel.Core.Enums;

/// <summary>
/// Only Nova starts empty; the other modes build the editor content from an existing invoice.
/// </summary>
public enum InvoiceEditorMode
{
    Nova = 0,    // Nová faktura
    Nahled = 1,  // Zobrazení existující
    Kopie = 2,   // Kopie z existující
    Zalohova = 3, // Vytvořit zálohovou fakturu z existující
    Dobropis = 4  // Vytvořit opravný daňový doklad (dobropis) z existující
}
