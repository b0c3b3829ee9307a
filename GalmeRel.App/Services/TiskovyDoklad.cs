/*
 * Cuts a rendered invoice page into printable A4 pages and turns each one into a Drawing that both
 * printing and PDF output use. Zachyt measures the live WPF elements and asks
 * StrankovaniDokladu.Rozdel where to break the page, working in millimetres. Each page range is
 * then copied as bitmap-free vector slices through a VisualBrush onto a white A4 canvas, with the
 * table header repeated where a page asks for it. The nested Paginator serves the finished
 * drawings to the print system and only scales them down to fit the printer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GalmeRel.Core.Models;

namespace GalmeRel.App.Services;

/// <summary>
/// Doklad zachycený z obrazovky (strana A4 náhledu) a rozdělený na tiskové strany
/// (StrankovaniDokladu.Rozdel): řeže se pod řádky položek a na pokračovacích stranách
/// tabulky se opakuje její záhlaví. Tisk i PDF kreslí tytéž strany.
/// </summary>
public sealed class TiskovyDoklad
{
    /// <summary>
    /// DIP per millimetre: 96 DIP per inch divided by 25.4 mm per inch is about 3.78, so A4 comes
    /// to about 793.7 × 1122.5 DIP. Dividing a DIP length by it gives millimetres, and multiplying
    /// converts back.
    /// </summary>
    private const double DipNaMm = 96.0 / 25.4;

    /// <summary>Strana A4 v DIP (1/96 palce).</summary>
    public static Size A4 { get; } = new(210 * DipNaMm, 297 * DipNaMm);

    /// <summary>Jednotlivé strany, každá kreslená do plochy A4 od bodu (0, 0).</summary>
    public IReadOnlyList<Drawing> Strany { get; }

    /// <summary>
    /// Private, so instances come only from Zachyt, which builds the full list of page drawings
    /// first.
    /// </summary>
    private TiskovyDoklad(IReadOnlyList<Drawing> strany) => Strany = strany;

    /// <summary>
    /// Změří náhled a rozdělí ho na strany. Okraje strany jsou odsazení obsahu na stránce náhledu;
    /// dolní okraj je stejný jako horní.
    /// </summary>
    public static TiskovyDoklad Zachyt(
        FrameworkElement invoicePage,
        FrameworkElement pageContent,
        FrameworkElement itemsTableHeader,
        FrameworkElement itemsSection,
        FrameworkElement itemsRows,
        string title)
    {
        // Forces a layout pass so that ActualWidth, ActualHeight and the transforms below reflect
        // the current content before anything is measured.
        invoicePage.UpdateLayout();

        // The content's offset inside the page. X serves as the left margin and as the right
        // margin for the footer; Y serves as the top margin and again as the bottom margin.
        var okraj = pageContent.TransformToAncestor(invoicePage).Transform(new Point(0, 0));
        var sirka = pageContent.ActualWidth;
        var vyska = pageContent.ActualHeight;
        // Page height left for content after equal top and bottom margins. For example, with
        // okraj.Y = 40 this gives 1122.5 − 80 = 1042.5 DIP.
        var uzitna = A4.Height - 2 * okraj.Y;

        // Top edge of an element in pageContent coordinates. All cut positions, header bounds and
        // slices are measured in this same space.
        double Hore(FrameworkElement e) => e.TransformToAncestor(pageContent).Transform(new Point(0, 0)).Y;

        var zahlaviOd = Hore(itemsTableHeader);
        var zahlaviDo = zahlaviOd + itemsTableHeader.ActualHeight;
        // Bottom of the whole items section, which tells Rozdel where the table ends and header
        // repetition stops mattering.
        var tabulkaDo = Hore(itemsSection) + itemsSection.ActualHeight;

        // Bezpečná místa řezu: spodní hrany řádků položek.
        var rezy = Radky(itemsRows).Where(r => r.IsVisible).Select(r => Hore(r) + r.ActualHeight);

        // Every length is divided by DipNaMm into millimetres, and the usable height is passed
        // twice. The returned page ranges carry Od and Do in millimetres, and the loop below
        // converts them back to DIP.
        var strany = StrankovaniDokladu.Rozdel(
            vyska / DipNaMm, uzitna / DipNaMm, uzitna / DipNaMm,
            rezy.Select(y => y / DipNaMm).ToList(),
            zahlaviOd / DipNaMm, zahlaviDo / DipNaMm, tabulkaDo / DipNaMm);

        var vykresy = new List<Drawing>();
        for (int i = 0; i < strany.Count; i++)
        {
            var strana = strany[i];
            // Start and height of this page's slice, back in DIP and in pageContent coordinates.
            var od = strana.Od * DipNaMm;
            var vyskaVyrezu = (strana.Do - strana.Od) * DipNaMm;
            // y is where the next slice lands on the A4 page. It starts at the top margin.
            var y = okraj.Y;

            var skupina = new DrawingGroup();
            using (var dc = skupina.Open())
            {
                // The white A4 rectangle is drawn first. It gives every page a white background
                // and makes the drawing cover exactly A4 from (0, 0), whatever the slices contain.
                dc.DrawRectangle(Brushes.White, null, new Rect(A4));
                // On continuation pages the header band is drawn first, and the body slice is
                // pushed down by the header's height.
                if (strana.OpakovatZahlavi)
                {
                    Vyrez(dc, pageContent, zahlaviOd, zahlaviDo - zahlaviOd, new Point(okraj.X, y), sirka);
                    y += zahlaviDo - zahlaviOd;
                }
                Vyrez(dc, pageContent, od, vyskaVyrezu, new Point(okraj.X, y), sirka);

                // A single-page document gets no footer. Otherwise the page number is one-based,
                // right-aligned to the right margin and placed 8 DIP below the end of the usable
                // area.
                if (strany.Count > 1)
                {
                    var paticka = new FormattedText($"{title} – strana {i + 1} z {strany.Count}",
                        System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), 9, Brushes.Gray, 1.0);
                    dc.DrawText(paticka, new Point(A4.Width - okraj.X - paticka.Width, A4.Height - okraj.Y + 8));
                }
            }
            vykresy.Add(skupina);
        }

        return new TiskovyDoklad(vykresy);
    }

    /// <summary>Tiskové strany zmenšené (nikdy nezvětšené) do potisknutelné plochy tiskárny.</summary>
    public DocumentPaginator VytvorPaginator(Size printableArea) => new Paginator(this, printableArea);

    /// <summary>
    /// Copies the band from od to od + vyska of obsah, at full width, onto kam at 1:1. The absolute
    /// Viewbox selects the band, and Fill maps it onto a rectangle of the same size, so nothing is
    /// scaled. A zero or negative height draws nothing.
    /// </summary>
    private static void Vyrez(DrawingContext dc, Visual obsah, double od, double vyska, Point kam, double sirka)
    {
        if (vyska <= 0) return;
        var stetec = new VisualBrush(obsah)
        {
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, od, sirka, vyska),
            Stretch = Stretch.Fill
        };
        dc.DrawRectangle(stetec, null, new Rect(kam, new Size(sirka, vyska)));
    }

    /// <summary>Řádky položek: kontejnery ItemsControlu, jinak vizuální potomci prvku.</summary>
    private static IEnumerable<FrameworkElement> Radky(FrameworkElement itemsRows)
    {
        // For an ItemsControl the item containers are the rows. An index with no generated
        // container is skipped, so only rows that have containers supply cut positions.
        if (itemsRows is ItemsControl ic)
        {
            for (int i = 0; i < ic.Items.Count; i++)
                if (ic.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement kontejner)
                    yield return kontejner;
            yield break;
        }
        // For any other element, its direct visual children count as rows. Children that are not
        // FrameworkElements are skipped.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(itemsRows); i++)
            if (VisualTreeHelper.GetChild(itemsRows, i) is FrameworkElement dite)
                yield return dite;
    }

    private sealed class Paginator : DocumentPaginator
    {
        private readonly TiskovyDoklad _doklad;

        public Paginator(TiskovyDoklad doklad, Size pageSize)
        {
            _doklad = doklad;
            PageSize = pageSize;
        }

        /// <summary>
        /// All pages are drawn up front in Zachyt, so the count is always known and valid.
        /// </summary>
        public override bool IsPageCountValid => true;
        public override int PageCount => _doklad.Strany.Count;
        public override Size PageSize { get; set; }
        public override IDocumentPaginatorSource? Source => null;

        public override DocumentPage GetPage(int pageNumber)
        {
            // The scale only ever shrinks. For example, a printable area of 768 × 1100 gives
            // min(0.968, 0.980) = 0.968, while a larger area keeps 1.0. The page is drawn from the
            // top-left corner, not centred.
            var meritko = Math.Min(1.0, Math.Min(PageSize.Width / A4.Width, PageSize.Height / A4.Height));
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(meritko, meritko));
                dc.DrawDrawing(_doklad.Strany[pageNumber]);
                dc.Pop();
            }
            // The page, bleed and content boxes all equal the printable size passed to
            // VytvorPaginator.
            return new DocumentPage(visual, PageSize, new Rect(PageSize), new Rect(PageSize));
        }
    }
}
