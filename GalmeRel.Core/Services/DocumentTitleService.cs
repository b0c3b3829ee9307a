/*
 * Builds the document title and the legal footer texts printed on a document, from the supplier's
 * VAT status, the document type and the total amount. GetDocumentTitle tries its rules in a fixed
 * order: a non-payer credit note first, then an explicit type, then the VAT status, and last the
 * CZK amount threshold. The other methods are independent text builders that return null when no
 * text applies. The titles produced here are read back by DphStavDokladu, so changing their
 * wording changes how stored documents are classified.
 */
using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;

namespace GalmeRel.Core.Services;

/// <summary>
/// Služba pro generování názvů dokumentů a legislativních textů dle zákona č. 235/2004 Sb., o DPH.
/// </summary>
public class DocumentTitleService : IDocumentTitleService
{
    /// <summary>
    /// Vrací správný název vystaveného dokladu na základě statutu dodavatele, typu dokladu
    /// a celkové sumy dokladu přepočtené na CZK. Řeší sjednocení typů (FA, R, ZAL, PF).
    /// </summary>
    public string GetDocumentTitle(
        DphStatus dphStatus, 
        DokladTyp? explicitType, 
        decimal totalAmount,
        bool isReverseCharge,
        string? mena = null,
        decimal? kurz = null)
    {
        // This must run before the explicit-type switch, or a non-payer's credit note would get
        // the "opravný daňový doklad" title. This title uses an en dash, which DphStavDokladu
        // matches exactly.
        if (explicitType == DokladTyp.DobropisDanovyDoklad && dphStatus == DphStatus.NePlatceDph)
        {
            return "Dobropis – opravný doklad";
        }

        if (explicitType != null)
        {
            return explicitType switch
            {
                DokladTyp.FakturaDanovyDoklad => "Faktura - daňový doklad",
                DokladTyp.Doklad => "Doklad",
                DokladTyp.ZjednodusenyDanovyDoklad => "Zjednodušený daňový doklad",
                DokladTyp.DobropisDanovyDoklad => "Dobropis - opravný daňový doklad",
                DokladTyp.ZalohovaFaktura => "Zálohová faktura",
                DokladTyp.ProformaFaktura => "Proforma faktura",
                _ => "Faktura"
            };
        }

        // Neplátce DPH
        if (dphStatus == DphStatus.NePlatceDph)
        {
            return "Doklad";
        }

        // Identifikovaná osoba always issues a Faktura - daňový doklad
        if (isReverseCharge || dphStatus == DphStatus.IdentifikovanaOsoba)
        {
            return "Faktura - daňový doklad";
        }

        // Plátce DPH thresholds (Zjednodušený daňový doklad up to 10 000 CZK total invoice)
        var totalCzk = MenaPrepocet.NaKc(totalAmount, mena, kurz);
        // The amount is compared in CZK, for example 10 000 CZK gives a simplified document and 10
        // 000.01 gives a full invoice. A null conversion skips this branch and gives the full
        // invoice title.
        if (totalCzk.HasValue && totalCzk.Value <= 10000m)
        {
            return "Zjednodušený daňový doklad";
        }
        
        return "Faktura - daňový doklad";
    }

    /// <summary>
    /// Returns null without an original number; otherwise it builds a sentence, adds the date if
    /// one is given, then a period, then an optional trimmed reason.
    /// </summary>
    public string? GetCorrectionText(string? puvodniCislo, DateTime? puvodniDuzp, string? duvod)
    {
        if (string.IsNullOrWhiteSpace(puvodniCislo)) return null;
        
        var result = $"Opravuje doklad č. {puvodniCislo}";
        if (puvodniDuzp.HasValue)
        {
            // The date prints the day and month without leading zeros.
            result += $" ze dne {puvodniDuzp.Value:d. M. yyyy}";
        }
        result += ".";
        
        if (!string.IsNullOrWhiteSpace(duvod))
        {
            result += " Důvod opravy: " + duvod.Trim();
        }
        
        return result;
    }

    public bool IsTaxDocument(DphStatus dphStatus)
    {
        // Only a VAT payer or an identified person issues a tax document; a non-payer and any
        // other status give false.
        return dphStatus == DphStatus.PlatceDph || dphStatus == DphStatus.IdentifikovanaOsoba;
    }

    public string? GetLegalRegistrationText(SubjektTyp type, string? rejstrik, string? spisovaZnacka)
    {
        // The register sentence needs both the court and the file number; if either is blank, only
        // a sole trader gets a text.
        if (!string.IsNullOrWhiteSpace(rejstrik) && !string.IsNullOrWhiteSpace(spisovaZnacka))
        {
            var registerType = type switch
            {
                SubjektTyp.Spolek => "ve spolkovém rejstříku",
                SubjektTyp.Nadace or SubjektTyp.NadacniFond => "ve veřejném rejstříku",
                _ => "v obchodním rejstříku"
            };
            return $"Zapsáno {registerType} vedeném {rejstrik}, sp. zn. {spisovaZnacka}";
        }

        return type switch
        {
            SubjektTyp.Osvc => "Fyzická osoba podnikající dle živnostenského zákona, zapsaná v živnostenském rejstříku",
            _ => null
        };
    }

    public string? GetReverseChargeText(bool isReverseCharge)
    {
        return isReverseCharge ? "Daň odvede zákazník (§92a zákona č. 235/2004 Sb., o DPH)" : null;
    }

    public string? GetNonVatPayerDisclaimer(DphStatus status)
    {
        return status switch
        {
            DphStatus.NePlatceDph => "Není plátce DPH",
            DphStatus.IdentifikovanaOsoba => "Identifikovaná osoba - §6g-6l zákona o DPH",
            _ => null
        };
    }
}
