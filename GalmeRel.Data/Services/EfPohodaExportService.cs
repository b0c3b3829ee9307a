/*
 * Builds an XML data pack of issued invoices for one company and date range, meant for import into
 * an accounting program. ExportInvoicesAsync loads the company and its non-cancelled invoices with
 * partner and lines, wraps each invoice built by BuildInvoiceItem into a numbered pack item, and
 * serializes the whole document as indented UTF-8 text. BuildInvoiceItem sorts each line into a
 * VAT bucket through MapVatRate, sums per-bucket bases and taxes for the summary, and maps the
 * payment text through MapPaymentType. Every amount passes through FormatNumber, so numbers are
 * written with a dot and at most two decimals.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using GalmeRel.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Data.Services;

/// <summary>
/// EF Core implementace exportu faktur do XML pro Pohodu (StormWare).
/// </summary>
public class EfPohodaExportService : IPohodaExportService
{
    /// <summary>
    /// The three namespaces are declared on the root with fixed prefixes, so nested elements reuse
    /// dat, inv and typ instead of repeating the URIs.
    /// </summary>
    private static readonly XNamespace Dat = "http://www.stormware.cz/schema/version_2/data.xsd";
    private static readonly XNamespace Inv = "http://www.stormware.cz/schema/version_2/invoice.xsd";
    private static readonly XNamespace Typ = "http://www.stormware.cz/schema/version_2/type.xsd";

    private readonly AppDbContext _db;
    public EfPohodaExportService(AppDbContext db) => _db = db;

    public async Task<string> ExportInvoicesAsync(int firmaInfoId, DateTime datumOd, DateTime datumDo, CancellationToken ct = default)
    {
        // An unknown company id throws before any invoice is read, so a wrong id does not produce
        // an empty pack.
        var firma = await _db.FirmaInfo.FirstOrDefaultAsync(f => f.Id == firmaInfoId, ct)
            ?? throw new InvalidOperationException($"Firma {firmaInfoId} neexistuje.");

        // An invoice falls in the range by DatumUzdp when that is set, otherwise by DatumVydani;
        // both bounds are inclusive, and invoices with neither date are left out.
        var faktury = await _db.FakturyVydane
            .Include(f => f.Adresar)
            .Include(f => f.Polozky)
            .Where(f => f.FirmaInfoId == firmaInfoId && f.Stav != StavFaktury.Zruseno &&
                ((f.DatumUzdp.HasValue && f.DatumUzdp.Value >= datumOd && f.DatumUzdp.Value <= datumDo) ||
                 (!f.DatumUzdp.HasValue && f.DatumVydani.HasValue && f.DatumVydani.Value >= datumOd && f.DatumVydani.Value <= datumDo)))
            .OrderBy(f => f.DatumUzdp)
            .ToListAsync(ct);

        // The pack id is taken from the local clock to the second, and a missing company ico is
        // written as an empty attribute.
        var dataPack = new XElement(Dat + "dataPack",
            new XAttribute(XNamespace.Xmlns + "dat", Dat.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "inv", Inv.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "typ", Typ.NamespaceName),
            new XAttribute("version", "2.0"),
            new XAttribute("id", "ZAUCTO_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")),
            new XAttribute("ico", firma.Ico ?? string.Empty),
            new XAttribute("application", "Zaucto"),
            new XAttribute("note", $"Export vydaných faktur {datumOd:yyyy-MM-dd} až {datumDo:yyyy-MM-dd}"));

        int idx = 0;
        foreach (var f in faktury)
        {
            // Incrementing before the call makes item ids start at 1, so three invoices become i1,
            // i2 and i3.
            idx++;
            dataPack.Add(BuildInvoiceItem(f, idx));
        }

        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null), dataPack);
        // A plain StringWriter reports UTF-16, which would put encoding="utf-16" into the
        // declaration; this subclass makes the declaration read utf-8.
        using var sw = new Utf8StringWriter();
        using var writer = XmlWriter.Create(sw, new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            Encoding = Encoding.UTF8,
            OmitXmlDeclaration = false
        });
        doc.WriteTo(writer);
        // The writer buffers output, so it must be flushed before the string is read or the text
        // may be cut short.
        writer.Flush();
        return sw.ToString();
    }

    private XElement BuildInvoiceItem(Core.Entities.FakturaVydana f, int itemId)
    {
        // The tax date prefers DatumUzdp, then DatumVydani, then today; the due date defaults to
        // 14 days after it, so an invoice with only DatumVydani of day D is due on D+14, while
        // datumZdp prefers DatumVydani.
        var datumVyst = f.DatumUzdp ?? f.DatumVydani ?? DateTime.Today;
        var datumSplat = f.DatumSplatnosti ?? datumVyst.AddDays(14);
        var datumZdp = f.DatumVydani ?? datumVyst;

        // Base and VAT totals for each rate bucket, filled by the line loop and written into
        // invoiceSummary.
        var (sDphHigh, calcHigh) = (0m, 0m);
        var (sDphLow, calcLow) = (0m, 0m);
        var (sDph3, calcDph3) = (0m, 0m);
        var sExempt = 0m;

        var items = new List<XElement>();
        foreach (var p in f.Polozky)
        {
            // Rates that MapVatRate does not know land in "none": only their base goes to sExempt,
            // and their CelkemDph stays on the line but is left out of the summary.
            string rate = MapVatRate(p.DphPr);
            switch (rate)
            {
                case "high":
                    sDphHigh += p.CelkemBez;
                    calcHigh += p.CelkemDph;
                    break;
                case "low":
                    sDphLow += p.CelkemBez;
                    calcLow += p.CelkemDph;
                    break;
                case "third":
                    sDph3 += p.CelkemBez;
                    calcDph3 += p.CelkemDph;
                    break;
                case "none":
                    sExempt += p.CelkemBez;
                    break;
            }

            // Each line keeps its own base, VAT and total, and the unit falls back to "ks" when
            // MjTyp is null.
            items.Add(new XElement(Inv + "invoiceItem",
                new XElement(Inv + "text", p.NazevZbozi ?? string.Empty),
                new XElement(Inv + "quantity", FormatNumber(p.MjMnozstvi)),
                new XElement(Inv + "unit", p.MjTyp ?? "ks"),
                new XElement(Inv + "rateVAT", rate),
                new XElement(Inv + "homeCurrency",
                    new XElement(Typ + "unitPrice", FormatNumber(p.MjCenaBez)),
                    new XElement(Typ + "price", FormatNumber(p.CelkemBez)),
                    new XElement(Typ + "priceVAT", FormatNumber(p.CelkemDph)),
                    new XElement(Typ + "priceSum", FormatNumber(p.CelkemS)))));
        }

        // Obchodní partner
        var partnerIdentity = new XElement(Inv + "partnerIdentity",
            new XElement(Typ + "address",
                new XElement(Typ + "company", f.Adresar?.Nazev ?? string.Empty),
                f.Adresar?.Ico is { Length: > 0 } ico ? new XElement(Typ + "ico", ico) : null,
                f.Adresar?.Dic is { Length: > 0 } dic ? new XElement(Typ + "dic", dic) : null,
                f.Adresar?.Adresa is { Length: > 0 } adr ? new XElement(Typ + "street", adr) : null,
                f.Adresar?.Mesto is { Length: > 0 } mesto ? new XElement(Typ + "city", mesto) : null,
                f.Adresar?.Psc is { Length: > 0 } psc ? new XElement(Typ + "zip", psc) : null));

        // Each Sum in the summary is base plus VAT of its bucket; two low-rate lines of 100 and 50
        // with VAT 12 and 6 give priceLow 150, priceLowVAT 18 and priceLowSum 168. symVar falls
        // back to the invoice number.
        var invoice = new XElement(Inv + "invoice",
            new XAttribute("version", "2.0"),
            new XElement(Inv + "invoiceHeader",
                new XElement(Inv + "invoiceType", "issuedInvoice"),
                new XElement(Inv + "number", new XElement(Typ + "numberRequested", f.CisloFaktury)),
                new XElement(Inv + "symVar", f.VariabilniSymbol ?? f.CisloFaktury),
                new XElement(Inv + "date", datumZdp.ToString("yyyy-MM-dd")),
                new XElement(Inv + "dateTax", datumVyst.ToString("yyyy-MM-dd")),
                new XElement(Inv + "dateAccounting", datumZdp.ToString("yyyy-MM-dd")),
                new XElement(Inv + "dateDue", datumSplat.ToString("yyyy-MM-dd")),
                new XElement(Inv + "text", f.Text ?? "Faktura"),
                partnerIdentity,
                new XElement(Inv + "paymentType", new XElement(Typ + "paymentType", MapPaymentType(f.Platba)))),
            new XElement(Inv + "invoiceDetail", items),
            new XElement(Inv + "invoiceSummary",
                new XElement(Inv + "roundingDocument", "math2one"),
                new XElement(Inv + "homeCurrency",
                    new XElement(Typ + "priceNone", FormatNumber(sExempt)),
                    new XElement(Typ + "priceLow", FormatNumber(sDphLow)),
                    new XElement(Typ + "priceLowVAT", FormatNumber(calcLow)),
                    new XElement(Typ + "priceLowSum", FormatNumber(sDphLow + calcLow)),
                    new XElement(Typ + "priceHigh", FormatNumber(sDphHigh)),
                    new XElement(Typ + "priceHighVAT", FormatNumber(calcHigh)),
                    new XElement(Typ + "priceHighSum", FormatNumber(sDphHigh + calcHigh)),
                    new XElement(Typ + "price3", FormatNumber(sDph3)),
                    new XElement(Typ + "price3VAT", FormatNumber(calcDph3)),
                    new XElement(Typ + "price3Sum", FormatNumber(sDph3 + calcDph3)),
                    new XElement(Typ + "round", new XElement(Typ + "priceRound", "0"))))
        );

        return new XElement(Dat + "dataPackItem",
            new XAttribute("id", "i" + itemId),
            new XAttribute("version", "2.0"),
            invoice);
    }

    /// <summary>
    /// Maps a percentage to a bucket name: 21 is high, 15 and 12 are both low, 10 is third, and any
    /// other value, 0 included, is none.
    /// </summary>
    private static string MapVatRate(int sazba) => sazba switch
    {
        21 => "high",
        15 => "low",
        12 => "low",
        10 => "third",
        _ => "none"
    };

    /// <summary>
    /// Matches lowercased substrings, so "Platba kartou" gives creditcard; null, empty or unmatched
    /// text gives draft, and the checks run in order, so text holding both "hotov" and "karta"
    /// gives cash.
    /// </summary>
    private static string MapPaymentType(string? platba)
    {
        if (string.IsNullOrEmpty(platba)) return "draft";
        var p = platba.ToLowerInvariant();
        if (p.Contains("hotov")) return "cash";
        if (p.Contains("karta") || p.Contains("kartou") || p.Contains("card")) return "creditcard";
        if (p.Contains("dobírka")) return "delivery";
        return "draft";
    }

    /// <summary>
    /// Trailing zeros are dropped by "0.##" with the invariant culture, so 12.50 is written as 12.5
    /// and 100.00 as 100.
    /// </summary>
    private static string FormatNumber(decimal value) =>
        VatCalculator.Haler(value).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    private sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
