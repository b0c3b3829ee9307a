/*
 * Parses the EET server's SOAP reply into an EetOdpoved. The parser finds the first Odpoved
 * element, collects its header and warnings, then returns a confirmation if Potvrzeni is present
 * and otherwise an error record built from Chyba. Every structural problem, such as invalid XML, a
 * SOAP Fault, a missing POK or a missing numeric code, is thrown as EetOdpovedException.
 * EetOdpoved derives the temporary-error flag, the non-production POK flag and the Czech
 * description from its fields.
 */
using System.Globalization;
using System.Xml.Linq;

namespace GalmeRel.Core.Eet;

/// <summary>Rozparsovaná odpověď serveru EET na jednu tržbu.</summary>
public sealed class EetOdpoved
{
    public EetTypOdpovedi Typ { get; init; }

    /// <summary>UUID zprávy z hlavičky odpovědi.</summary>
    public string? UuidZpravy { get; init; }

    /// <summary>Datum a čas zaznamenání zprávy (potvrzení) nebo zamítnutí (chyba).</summary>
    public string? DatumServeru { get; init; }

    /// <summary>POK z potvrzení serveru.</summary>
    public string? Pok { get; init; }

    public bool Test { get; init; }

    public int? KodChyby { get; init; }

    public string? TextChyby { get; init; }

    public IReadOnlyList<EetVarovani> Varovani { get; init; } = Array.Empty<EetVarovani>();

    /// <summary>
    /// Only code -1 counts as temporary. EetKlient reports it as Nedoruceno rather than Odmitnuto.
    /// </summary>
    public bool JeDocasnaChyba =>
        Typ == EetTypOdpovedi.Chyba && KodChyby == -1;

    /// <summary>
    /// A POK ending in "-ff", compared case-insensitively, marks a confirmation from a
    /// non-production environment. PopisCesky then labels it as not valid.
    /// </summary>
    public bool JeFiktivniPok => Pok is not null && Pok.EndsWith("-ff", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing KodChyby is passed as int.MinValue, which EetKody has no entry for, so the text
    /// falls to its unknown-code message.
    /// </summary>
    public string PopisCesky => Typ switch
    {
        EetTypOdpovedi.Potvrzeni => JeFiktivniPok
            ? $"Přijato v neprodukčním prostředí, POK {Pok} (není platný)."
            : $"Tržba zaevidována, POK {Pok}.",
        EetTypOdpovedi.OverovaciModOk => "Spojení funguje — zpráva v ověřovacím módu by byla přijata.",
        _ => EetKody.Chyba(KodChyby ?? int.MinValue, TextChyby),
    };
}

public sealed class EetOdpovedException : Exception
{
    public EetOdpovedException(string zprava, Exception? vnitrni = null) : base(zprava, vnitrni) { }
}

/// <summary>
/// Parser odpovědi serveru EET — element
/// <c>&lt;Odpoved&gt;</c> v jmenném prostoru <c>http://fs.gov.cz/eet/schema/v4</c>.
/// </summary>
public static class EetOdpovedParser
{
    private static readonly XNamespace Eet = "http://fs.gov.cz/eet/schema/v4";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    public static EetOdpoved Rozebrat(string xml)
    {
        XDocument dokument;
        // Any parser exception is wrapped, so callers only need to catch EetOdpovedException.
        try { dokument = XDocument.Parse(xml); }
        catch (Exception ex) { throw new EetOdpovedException("Odpověď serveru EET není platné XML.", ex); }

        // Descendants finds the element at any depth inside the SOAP envelope.
        var odpoved = dokument.Descendants(Eet + "Odpoved").FirstOrDefault();
        if (odpoved is null)
        {
            var fault = dokument.Descendants(Soap + "Fault").FirstOrDefault();
            // The faultstring is read without a namespace. If it is absent, text is null and the
            // message ends right after the colon.
            var text = fault?.Element("faultstring")?.Value?.Trim();
            throw new EetOdpovedException(fault is null
                ? "Odpověď serveru EET neobsahuje element Odpoved."
                : $"Server EET vrátil SOAP Fault: {text}");
        }

        var hlavicka = odpoved.Element(Eet + "Hlavicka");
        // Warnings are collected before branching so that both confirmations and errors carry
        // them. A missing or non-numeric kod_varov becomes 0, and the warning text has its
        // whitespace collapsed.
        var varovani = odpoved.Elements(Eet + "Varovani")
            .Select(v => new EetVarovani(
                Cislo(v.Attribute("kod_varov")?.Value) ?? 0,
                Normalizovat(v.Value)))
            .ToList();

        var potvrzeni = odpoved.Element(Eet + "Potvrzeni");
        if (potvrzeni is not null)
        {
            // A confirmation without a POK is treated as a malformed reply, not as success.
            var pok = potvrzeni.Attribute("pok")?.Value;
            if (string.IsNullOrWhiteSpace(pok))
                throw new EetOdpovedException("Potvrzení serveru EET neobsahuje POK.");

            return new EetOdpoved
            {
                Typ = EetTypOdpovedi.Potvrzeni,
                UuidZpravy = hlavicka?.Attribute("uuid_zpravy")?.Value,
                DatumServeru = hlavicka?.Attribute("dat_prij")?.Value,
                Pok = pok,
                Test = Pravda(potvrzeni.Attribute("test")?.Value),
                Varovani = varovani,
            };
        }

        var chyba = odpoved.Element(Eet + "Chyba")
            ?? throw new EetOdpovedException("Odpověď serveru EET neobsahuje Potvrzeni ani Chyba.");

        // The code must parse as an integer. For example, "-1" gives -1, while a missing attribute
        // or a value like " 4" throws.
        var kod = Cislo(chyba.Attribute("kod")?.Value) ?? throw new EetOdpovedException("Chybová odpověď serveru EET nemá číselný kód.");
        return new EetOdpoved
        {
            Typ = kod == 0 ? EetTypOdpovedi.OverovaciModOk : EetTypOdpovedi.Chyba,
            UuidZpravy = hlavicka?.Attribute("uuid_zpravy")?.Value,
            DatumServeru = hlavicka?.Attribute("dat_odmit")?.Value,
            KodChyby = kod,
            TextChyby = Normalizovat(chyba.Value),
            Test = Pravda(chyba.Attribute("test")?.Value),
            Varovani = varovani,
        };
    }

    /// <summary>
    /// Only the exact strings "true" or "1" count. "True" and a missing attribute both give false.
    /// </summary>
    private static bool Pravda(string? hodnota) => hodnota is "true" or "1";

    /// <summary>
    /// Only a leading sign is allowed, and the invariant culture is used. Surrounding whitespace or
    /// thousands separators make the result null.
    /// </summary>
    private static int? Cislo(string? text) =>
        int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var cislo) ? cislo : null;

    /// <summary>
    /// Splits on any whitespace and rejoins with single spaces, so "  a\n b " becomes "a b".
    /// </summary>
    private static string Normalizovat(string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
