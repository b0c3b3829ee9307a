using System.Text;

namespace GalmeRel.Core.Services;

//Pomocná třída pro inteligentní vyhledávání:
//- Case-insensitive (ignoruje velikost písmen)
//- Diacritic-insensitive (ignoruje háčky/čárky: á→a, č→c, ř→r)
public static class SearchHelper
{
    //Odstraní diakritiku z textu (Ř→R, á→a, č→c, atd.)
    public static string RemoveDiacritics(string text)
    {
        // FormD splits letters like "č" into "c" plus a combining caron. Dropping the
        // NonSpacingMark characters then leaves the bare letter. Characters with no decomposition,
        // such as "ł", are kept unchanged.
        var normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        
        foreach (var c in normalized)
        {
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (category != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    //Case-insensitive + diacritic-insensitive porovnání
    public static bool ContainsInsensitive(string? source, string search)
    {
        // A null or empty source never matches, even for an empty search. A non-empty source
        // always matches an empty search.
        if (string.IsNullOrEmpty(source)) return false;
        
        var srcNorm = RemoveDiacritics(source);
        // search is not null-checked, so it must be non-null.
        var searchNorm = RemoveDiacritics(search);
        
        return srcNorm.Contains(searchNorm, StringComparison.OrdinalIgnoreCase);
    }
}
