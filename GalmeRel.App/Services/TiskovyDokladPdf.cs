using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace GalmeRel.App.Services;

/// <summary>
/// Uloží strany zachyceného dokladu jako PDF (PDFsharp): každá strana A4 jako obrázek
/// v rozlišení 300 DPI, takže PDF vypadá přesně jako tisk.
/// </summary>
public static class TiskovyDokladPdf
{
    private const double Dpi = 300;

    public static void Uloz(TiskovyDoklad doklad, string path, string documentName)
    {
        using var pdf = new PdfDocument();
        pdf.Info.Title = documentName;

        var a4 = TiskovyDoklad.A4;
        foreach (var strana in doklad.Strany)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
                dc.DrawDrawing(strana);

            var bitmapa = new RenderTargetBitmap(
                (int)Math.Round(a4.Width * Dpi / 96), (int)Math.Round(a4.Height * Dpi / 96),
                Dpi, Dpi, PixelFormats.Pbgra32);
            bitmapa.Render(visual);

            var png = new PngBitmapEncoder();
            // Bez průhlednosti: PNG v plných barvách, které PDFsharp (Core) načte.
            png.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bitmapa, PixelFormats.Bgr24, null, 0)));
            using var stream = new MemoryStream();
            png.Save(stream);
            stream.Position = 0;

            var page = pdf.AddPage();
            page.Size = PageSize.A4;
            using var gfx = XGraphics.FromPdfPage(page);
            using var obrazek = XImage.FromStream(stream);
            gfx.DrawImage(obrazek, 0, 0, page.Width.Point, page.Height.Point);
        }

        pdf.Save(path);
    }
}
