// The EET gateway of the stand-in server (see StubServer.cs). It reads the signed SOAP message of
// OdeslaniTrzby (schema v4), checks it as the gateway does and answers for the message's uuid:
// not XML: error 2; signature missing or not matching the BinarySecurityToken certificate, or not
// covering the Body: error 4; an attribute missing or not in the schema's form (e.g. a wrong sum):
// error 3; an EIČ whose number fails its check digit: error 6; verification mode (overeni="true"):
// error 0, the verification reply; otherwise a confirmation with a fresh, non-production ("-ff")
// code. Replies are marked test="true".
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace GalmeRel.Stubs;

public static class EetBrana
{
    private const string NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
    private const string NsEet = "http://fs.gov.cz/eet/schema/v4";
    private const string NsWsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private const string NsWsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

    private const string Uuid = @"[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[1-5][0-9a-fA-F]{3}-[89abAB][0-9a-fA-F]{3}-[0-9a-fA-F]{12}";
    private const string Datum = @"\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d[+-]\d\d:\d\d";
    private const string Ano = "true|false|1|0";
    private const string Eic = "CZ[0-9]{8,10}";
    private const string Castka = @"(0|-?[1-9]\d{0,7})\.\d\d|-0\.(0[1-9]|[1-9]\d)";
    private const string Znaky = @"[0-9a-zA-Z\.,:;/#\-_ ]";

    /// <summary>Attributes of Hlavicka and Data: name, form, required.</summary>
    private static readonly (string Jmeno, string Tvar, bool Povinny)[] Hlavicka =
        [("uuid_zpravy", Uuid, true), ("dat_odesl", Datum, true), ("prvni_zaslani", Ano, true), ("overeni", Ano, false)];
    private static readonly (string Jmeno, string Tvar, bool Povinny)[] Data =
    [
        ("eic_popl", Eic, true), ("eic_poverujiciho", Eic, false), ("povereni_vice_popl", Ano, false),
        ("id_jednotky", "[1-9][0-9]{0,8}", true), ("id_pokl", Znaky + "{1,20}", true), ("porad_cis", Znaky + "{1,25}", true),
        ("dat_trzby", Datum, true), ("celk_trzba", Castka, true), ("urceno_cerp_zuct", Castka, false), ("cerp_zuct", Castka, false),
    ];

    public static string Odpovedet(string xml)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        try { doc.LoadXml(xml); }
        catch (XmlException) { return Odpoved(null, Chyba(2, "Zpráva není platné XML v kódování UTF-8.")); }

        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("s", NsSoap);
        ns.AddNamespace("wsse", NsWsse);
        ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
        ns.AddNamespace("eet", NsEet);
        var hlavicka = doc.SelectSingleNode("/s:Envelope/s:Body/eet:Trzba/eet:Hlavicka", ns) as XmlElement;
        var data = doc.SelectSingleNode("/s:Envelope/s:Body/eet:Trzba/eet:Data", ns) as XmlElement;
        var uuid = hlavicka?.GetAttribute("uuid_zpravy");

        if (!Podepsano(doc, ns))
            return Odpoved(uuid, Chyba(4, "Neplatný podpis SOAP zprávy."));
        if (hlavicka is null || data is null)
            return Odpoved(uuid, Chyba(3, "Zpráva neobsahuje Trzba/Hlavicka a Trzba/Data."));
        var vada = Vada(hlavicka, Hlavicka) ?? Vada(data, Data);
        if (vada is not null)
            return Odpoved(uuid, Chyba(3, vada));
        if (!KontrolniCisliceSedi(data.GetAttribute("eic_popl")[2..]))
            return Odpoved(uuid, Chyba(6, "DIČ poplatníka nemá platnou strukturu."));
        if (hlavicka.GetAttribute("overeni") is "true" or "1")
            return Odpoved(uuid, Chyba(0, "Datovou zprávu evidované tržby v ověřovacím módu se podařilo zpracovat."));
        return Odpoved(uuid, new XElement(XName.Get("Potvrzeni", NsEet),
            new XAttribute("pok", Guid.NewGuid() + "-ff"), new XAttribute("test", "true")), prijato: true);
    }

    /// <summary>The signature in the Security header must verify with the key of the
    /// BinarySecurityToken certificate and must cover the Body.</summary>
    private static bool Podepsano(XmlDocument doc, XmlNamespaceManager ns)
    {
        var token = doc.SelectSingleNode("/s:Envelope/s:Header/wsse:Security/wsse:BinarySecurityToken", ns);
        var podpis = doc.SelectSingleNode("/s:Envelope/s:Header/wsse:Security/ds:Signature", ns) as XmlElement;
        var body = doc.SelectSingleNode("/s:Envelope/s:Body", ns) as XmlElement;
        if (token is null || podpis is null || body is null) return false;
        try
        {
            using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(token.InnerText));
            using var klic = cert.GetRSAPublicKey();
            var signed = new WsuSignedXml(doc);
            signed.LoadXml(podpis);
            return klic is not null
                && signed.SignedInfo!.References.OfType<Reference>().Any(r => r.Uri == "#" + body.GetAttribute("Id", NsWsu))
                && signed.CheckSignature(klic);
        }
        catch (Exception e) when (e is CryptographicException or FormatException) { return false; }
    }

    private static string? Vada(XmlElement prvek, (string Jmeno, string Tvar, bool Povinny)[] atributy)
    {
        foreach (var (jmeno, tvar, povinny) in atributy)
        {
            var hodnota = prvek.GetAttributeNode(jmeno)?.Value;
            if (hodnota is null ? povinny : !Regex.IsMatch(hodnota, $"^({tvar})$"))
                return $"Atribut {jmeno} prvku {prvek.LocalName} {(hodnota is null ? "chybí" : "nemá tvar podle schématu")}.";
        }
        return null;
    }

    /// <summary>An 8-digit number is an IČO with its modulo-11 check digit, a 10-digit one a birth
    /// number divisible by 11; 9 digits (birth numbers before 1954) carry no check.</summary>
    private static bool KontrolniCisliceSedi(string cislo)
    {
        if (cislo.Length == 10) return long.Parse(cislo, CultureInfo.InvariantCulture) % 11 == 0;
        if (cislo.Length != 8) return true;
        var soucet = 0;
        for (var i = 0; i < 7; i++) soucet += (cislo[i] - '0') * (8 - i);
        return (11 - soucet % 11) % 10 == cislo[7] - '0';
    }

    private static XElement Chyba(int kod, string text) =>
        new(XName.Get("Chyba", NsEet), new XAttribute("kod", kod), new XAttribute("test", "true"), text);

    private static string Odpoved(string? uuid, XElement obsah, bool prijato = false)
    {
        var praha = TimeZoneInfo.FindSystemTimeZoneById("Europe/Prague");
        var ted = TimeZoneInfo.ConvertTime(DateTimeOffset.Now, praha).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        XNamespace soap = NsSoap, eet = NsEet;
        return new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", NsSoap), new XAttribute(XNamespace.Xmlns + "eet", NsEet),
            new XElement(soap + "Body", new XElement(eet + "Odpoved",
                new XElement(eet + "Hlavicka", string.IsNullOrEmpty(uuid) ? null : new XAttribute("uuid_zpravy", uuid),
                    new XAttribute(prijato ? "dat_prij" : "dat_odmit", ted)),
                obsah))).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>Finds the elements the signature references by their wsu:Id.</summary>
    private sealed class WsuSignedXml(XmlDocument doc) : SignedXml(doc)
    {
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue) =>
            base.GetIdElement(document, idValue) ?? document?.GetElementsByTagName("*").OfType<XmlElement>()
                .FirstOrDefault(e => e.GetAttribute("Id", NsWsu) == idValue);
    }
}
