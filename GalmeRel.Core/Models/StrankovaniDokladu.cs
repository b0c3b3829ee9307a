namespace GalmeRel.Core.Models;

/// <summary>Výřez výškového obsahu dokladu = jedna fyzická strana.</summary>
public sealed record StranaDokladu(double Od, double Do, bool OpakovatZahlavi);

/// <summary>
/// Výškové stránkování vypisovaného dokladu.
/// Řez se klade do nejhlubšího bezpečného místa v dosahu strany; chybí-li,
/// řeže se přímo na hranici strany.
/// </summary>
public static class StrankovaniDokladu
{
    /// <summary>
    /// Rozdělí výšku obsahu na strany. Vrací alespoň jednu stranu.
    /// </summary>
    /// <param name="vyskaObsahu">Celková výška obsahu v mm.</param>
    /// <param name="prvniStrana">Užitná výška první strany.</param>
    /// <param name="dalsiStrana">Užitná výška stran 2+.</param>
    /// <param name="bezpecnaMista">Y-pozice (v mm od vrchu obsahu) míst, kde lze bezpečně řezat.</param>
    /// <param name="zahlaviOd">Horní okraj záhlaví (mm od vrchu obsahu).</param>
    /// <param name="zahlaviDo">Spodní okraj záhlaví.</param>
    /// <param name="tabulkaDo">Konec tabulky; záhlaví se opakuje na stranách začínajících před ním.</param>
    public static IReadOnlyList<StranaDokladu> Rozdel(
        double vyskaObsahu,
        double prvniStrana,
        double dalsiStrana,
        IEnumerable<double> bezpecnaMista,
        double zahlaviOd = 0,
        double zahlaviDo = 0,
        double tabulkaDo = 0)
    {
        // A page height of zero or less would stop the loop from moving forward.
        if (prvniStrana <= 0 || dalsiStrana <= 0)
            throw new ArgumentOutOfRangeException(nameof(prvniStrana), "Strana musí mít kladnou výšku.");

        // Kotvy pro bezpečné řezání – mm od vrchu.
        var mista = bezpecnaMista
            .Where(m => m > 0 && m < vyskaObsahu)
            .Distinct()
            .OrderBy(m => m)
            .ToList();

        // If the header limits are reversed, the height is clamped to zero, and the header is then
        // never repeated.
        var zahlaviVysoka = Math.Max(0, zahlaviDo - zahlaviOd);
        var strany = new List<StranaDokladu>();
        double od = 0;

        // A remainder of up to 0.5 mm does not get its own page. The same tolerance is used for
        // all the comparisons below.
        while (od < vyskaObsahu - 0.5)
        {
            var prvni = strany.Count == 0;
            // The header is repeated only on continuation pages that start below the header and
            // before the end of the table.
            var opakovan = !prvni && zahlaviVysoka > 0
                           && od >= zahlaviDo - 0.5 && od < tabulkaDo - 0.5;
            // Na pokračovací straně s opakovaným záhlavím je méně místa.
            var kapacita = (prvni ? prvniStrana : dalsiStrana) - (opakovan ? zahlaviVysoka : 0);
            // If the header is taller than the page, the repeat is ignored for the capacity, so
            // the cut still moves forward.
            if (kapacita <= 0) kapacita = prvni ? prvniStrana : dalsiStrana;

            var limit = od + kapacita;
            double konec;
            // If the rest fits, with a 0.5 mm tolerance, the page runs to the true end of the
            // content. For example, with od 250, kapacita 260 and a height of 510.4, the last page
            // is 250–510.4.
            if (vyskaObsahu <= limit + 0.5)
            {
                konec = vyskaObsahu;
            }
            else
            {
                // Nejhlubší bezpečné místo v dosahu strany; když neexistuje,
                // řeže se přímo na hranici strany.
                var bezpecne = mista.LastOrDefault(m => m > od + 0.5 && m <= limit + 0.5);
                // A point must lie more than 0.5 mm below od, so each page keeps moving forward.
                konec = bezpecne > 0 ? bezpecne : limit;
            }

            strany.Add(new StranaDokladu(od, konec, opakovan));
            od = konec;
        }

        // This applies when the content height is at most 0.5 mm, for example 0, where the loop
        // never runs.
        return strany.Count == 0 ? [new StranaDokladu(0, vyskaObsahu, false)] : strany;
    }
}
