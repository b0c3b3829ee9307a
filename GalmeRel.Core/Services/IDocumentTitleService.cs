using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Services;

/// <summary>
/// Služba pro určování názvu a typu daňového dokladu.
/// </summary>
public interface IDocumentTitleService
{
    /// <summary>
    /// Určí název dokumentu dle DPH statusu a typu dokladu.
    /// </summary>
    /// <param name="dphStatus">DPH status firmy</param>
    /// <param name="explicitType">Typ dokladu</param>
    /// <param name="totalAmount">Celková částka</param>
    /// <param name="isReverseCharge">Zda je režim přenesení daňové povinnosti</param>
    /// <returns>Název dokumentu.</returns>
    string GetDocumentTitle(DphStatus dphStatus, DokladTyp? explicitType, decimal totalAmount, bool isReverseCharge, string? mena = null, decimal? kurz = null);

    /// <summary>
    /// Tells whether documents from a company with this VAT status count as tax documents.
    /// </summary>
    bool IsTaxDocument(DphStatus dphStatus);

    /// <summary>
    /// Generuje text pro opravný daňový doklad.
    /// </summary>
    string? GetCorrectionText(string? puvodniCislo, DateTime? puvodniDuzp, string? duvod);

    /// <summary>
    /// Generuje text pro právní registraci podnikatele.
    /// </summary>
    string? GetLegalRegistrationText(SubjektTyp type, string? rejstrik, string? spisovaZnacka);

    /// <summary>
    /// Generuje text pro přenesení daňové povinnosti.
    /// </summary>
    string? GetReverseChargeText(bool isReverseCharge);

    /// <summary>
    /// Generuje prohlášení pro neplátce DPH.
    /// </summary>
    string? GetNonVatPayerDisclaimer(DphStatus status);
}
