/*
 * Decides the VAT status to record for a document being issued, from its stored title, whether it
 * carries VAT, reverse charge, and the supply date compared with the VAT registration date.
 */
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Services;

public static class DphStavDokladu
{
    /// <summary>
    /// Určí stav DPH pro vystavovaný doklad podle uloženého titulku dokladu,
    /// DPH na dokladu a data registrace k DPH.
    /// </summary>
    public static DphStatus PriVystaveni(
        string? ulozenyTitulek,
        bool dokladNeseDph,
        bool prenesenaDanPovinnost,
        DateTime? datumPlneni,
        DphStatus soucasnyStav,
        DateTime? datumRegistraceDph)
    {
        // A current non-payer is raised to payer for the branches that detect a tax document.
        var stav = soucasnyStav == DphStatus.NePlatceDph ? DphStatus.PlatceDph : soucasnyStav;

        if (!string.IsNullOrWhiteSpace(ulozenyTitulek))
        {
            var title = ulozenyTitulek.Trim();
            // Matches every title from DocumentTitleService that contains "daňový doklad",
            // including the simplified one.
            if (title.Contains("daňový doklad", StringComparison.OrdinalIgnoreCase))
            {
                return stav;
            }
            
            // These are the two non-payer titles from DocumentTitleService. Other titles, such as
            // a proforma, fall through to the later checks.
            if (title.Equals("Doklad", StringComparison.OrdinalIgnoreCase) ||
                title.StartsWith("Dobropis – opravný doklad", StringComparison.OrdinalIgnoreCase))
            {
                return DphStatus.NePlatceDph;
            }
        }

        if (dokladNeseDph || prenesenaDanPovinnost)
        {
            return stav;
        }

        if (soucasnyStav != DphStatus.NePlatceDph && datumRegistraceDph.HasValue && datumPlneni.HasValue)
        {
            // Only the calendar dates are compared, so a supply on the registration day itself
            // keeps the current status.
            if (datumPlneni.Value.Date < datumRegistraceDph.Value.Date)
            {
                return DphStatus.NePlatceDph;
            }
        }

        return soucasnyStav;
    }
}
