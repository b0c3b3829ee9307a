/*
 * Builds and signs the SOAP envelope that sends one sale. Sestavit validates the sale,
 * SestavitObalku writes the envelope with a certificate token in the security header and the sale
 * in Body, Podepsat adds an XML signature over Body, and Serializovat produces the final text,
 * whose UTF-8 size is then checked. Podepsat depends on the shape that SestavitObalku produces: it
 * finds the Security header, the token and Body by path and reads their wsu:Id values, which are
 * random for each build. The prefixes soapenv and v4 must match the inclusive prefix lists used in
 * canonicalization.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace GalmeRel.Core.Eet;

/// <summary>
/// Skládání a podepisování obálky pro <c>OdeslaniTrzby</c> (schéma v4).
/// </summary>
public static class EetZprava
{
    public const string NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
    public const string NsEet = "http://fs.gov.cz/eet/schema/v4";
    public const string NsWsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    public const string NsWsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    public const string SoapAction = "http://fs.gov.cz/eet/OdeslaniTrzby";

    private const string TypBase64 =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";
    private const string TypX509V3 =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";

    /// <summary>
    /// Inklusivní prefixy pro kanonizaci &lt;SignedInfo&gt;.
    /// </summary>
    private const string PrefixySignedInfo = "soapenv v4";

    /// <summary>Prefix jmenného prostoru EET; zároveň inklusivní prefix transformace
    /// v Reference na Body.</summary>
    private const string PrefixyReference = "v4";

    /// <summary>
    /// Limit velikosti celé zprávy: 12 kB.
    /// </summary>
    public const int MaxVelikostBajtu = 12000;

    /// <summary>
    /// Zkontroluje, sestaví a podepíše zprávu. Výstup je kompletní XML včetně deklarace.
    /// </summary>
    public static string Sestavit(EetTrzba trzba, X509Certificate2 certifikat)
    {
        var validace = EetValidator.Zkontrolovat(trzba);
        if (!validace.JePlatna)
            throw new EetValidaceException(validace.Chyby);

        var doc = SestavitObalku(trzba, certifikat);
        Podepsat(doc, certifikat);
        var xml = Serializovat(doc);

        // The limit counts the UTF-8 bytes of the whole text including the declaration, so
        // characters with diacritics take more than one byte each; exactly 12000 bytes still
        // passes.
        var velikost = Encoding.UTF8.GetByteCount(xml);
        if (velikost > MaxVelikostBajtu)
            throw new EetValidaceException(new[]
            {
                $"Zpráva má {velikost} bajtů, limit je {MaxVelikostBajtu} (12 kB).",
            });

        return xml;
    }

    /// <summary>Obálka bez podpisu.</summary>
    public static XmlDocument SestavitObalku(EetTrzba t, X509Certificate2 certifikat)
    {
        // Fresh random ids are made for each build; format "N" gives 32 hex digits without
        // hyphens, so the token id is "X509-" followed by 32 hex characters.
        var uuid = "X509-" + Guid.NewGuid().ToString("N");
        var bodyId = "id-" + Guid.NewGuid().ToString("N");

        var sb = new StringBuilder();
        // No indentation, together with PreserveWhitespace on load, keeps the Body text identical
        // between signing and serialization, which the digest depends on.
        var nastaveni = new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = Encoding.UTF8, Indent = false };
        using (var w = XmlWriter.Create(sb, nastaveni))
        {
            w.WriteStartElement("soapenv", "Envelope", NsSoap);
            // Declaring v4 on Envelope lets the sale elements reuse it; the prefix must stay v4
            // because the canonicalization prefix lists name it.
            w.WriteAttributeString("xmlns", PrefixyReference, null, NsEet);

            w.WriteStartElement("soapenv", "Header", NsSoap);
            w.WriteStartElement("wsse", "Security", NsWsse);
            w.WriteAttributeString("xmlns", "wsu", null, NsWsu);
            w.WriteAttributeString("soapenv", "mustUnderstand", NsSoap, "1");
            w.WriteStartElement("wsse", "BinarySecurityToken", NsWsse);
            w.WriteAttributeString("EncodingType", TypBase64);
            w.WriteAttributeString("ValueType", TypX509V3);
            w.WriteAttributeString("wsu", "Id", NsWsu, uuid);
            // DER, ne PEM.
            w.WriteString(Convert.ToBase64String(certifikat.RawData));
            w.WriteEndElement(); // BinarySecurityToken
            w.WriteEndElement(); // Security
            w.WriteEndElement(); // Header

            w.WriteStartElement("soapenv", "Body", NsSoap);
            // This wsu:Id on Body is the target of the signature Reference "#id-…", which Podepsat
            // reads back.
            w.WriteAttributeString("xmlns", "wsu", null, NsWsu);
            w.WriteAttributeString("wsu", "Id", NsWsu, bodyId);

            ZapsatTrzbu(w, t);

            w.WriteEndElement(); // Body
            w.WriteEndElement(); // Envelope
        }

        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(sb.ToString());
        return doc;
    }

    /// <summary>
    /// Optional attributes are written only when set, and booleans are written as lowercase true or
    /// false because bool.ToString would give True or False. Dates and amounts go through the same
    /// EetFormat helpers that JednoznacnyKod uses.
    /// </summary>
    private static void ZapsatTrzbu(XmlWriter w, EetTrzba t)
    {
        w.WriteStartElement(PrefixyReference, "Trzba", NsEet);

        w.WriteStartElement(PrefixyReference, "Hlavicka", NsEet);
        w.WriteAttributeString("uuid_zpravy", t.UuidZpravy);
        w.WriteAttributeString("dat_odesl", EetFormat.Datum(t.DatOdesl));
        w.WriteAttributeString("prvni_zaslani", t.PrvniZaslani ? "true" : "false");
        w.WriteAttributeString("overeni", t.Overeni ? "true" : "false");
        w.WriteEndElement();

        w.WriteStartElement(PrefixyReference, "Data", NsEet);
        w.WriteAttributeString("eic_popl", t.EicPopl);
        if (t.EicPoverujiciho is not null)
            w.WriteAttributeString("eic_poverujiciho", t.EicPoverujiciho);
        if (t.PovereniVicePopl is { } vice)
            w.WriteAttributeString("povereni_vice_popl", vice ? "true" : "false");
        w.WriteAttributeString("id_jednotky", t.IdJednotky);
        w.WriteAttributeString("id_pokl", t.IdPokl);
        w.WriteAttributeString("porad_cis", t.PoradCis);
        w.WriteAttributeString("dat_trzby", EetFormat.Datum(t.DatTrzby));
        w.WriteAttributeString("celk_trzba", EetFormat.Castka(t.CelkTrzba));
        if (t.UrcenoCerpZuct is { } urceno)
            w.WriteAttributeString("urceno_cerp_zuct", EetFormat.Castka(urceno));
        if (t.CerpZuct is { } cerpano)
            w.WriteAttributeString("cerp_zuct", EetFormat.Castka(cerpano));
        w.WriteEndElement();

        w.WriteEndElement();
    }

    /// <summary>
    /// Podepíše Envelope v4: Reference na Body s RSA-SHA256 a exkluzivní C14N,
    /// &lt;KeyInfo&gt; jen odkazem na token (bez &lt;KeyValue&gt;).
    /// </summary>
    public static void Podepsat(XmlDocument doc, X509Certificate2 certifikat)
    {
        // These lookups assume the envelope from SestavitObalku; if any of these elements is
        // missing, the member calls throw before anything is signed.
        var ns = SpravceJmen(doc);

        var security = (XmlElement)doc.SelectSingleNode("/soapenv:Envelope/soapenv:Header/wsse:Security", ns)!;
        var token = (XmlElement)security.SelectSingleNode("wsse:BinarySecurityToken", ns)!;
        var bodyId = ((XmlElement)doc.SelectSingleNode("/soapenv:Envelope/soapenv:Body", ns)!).GetAttribute("Id", NsWsu);
        var tokenId = token.GetAttribute("Id", NsWsu);

        // GetRSAPrivateKey returns null for a certificate without an RSA private key, and that
        // case becomes an exception here; the key is disposed when the method ends.
        using var klic = certifikat.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("Certifikát nemá soukromý RSA klíč — podepsat nelze.");

        // The subclass is needed because the base class resolves "#id" only through unqualified
        // Id-style attributes, while Body carries its id in the wsu namespace.
        var signed = new WsuSignedXml(doc);
        signed.SigningKey = klic;
        signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;

        // The transform object is created from the URL set above, so the inclusive prefixes can be
        // set only after that assignment.
        if (signed.SignedInfo.CanonicalizationMethodObject is XmlDsigExcC14NTransform c14n)
            c14n.InclusiveNamespacesPrefixList = PrefixySignedInfo;

        var refBody = new Reference("#" + bodyId);
        refBody.DigestMethod = SignedXml.XmlDsigSHA256Url;
        // Body is canonicalized with exclusive C14N that keeps v4 as an inclusive prefix, and it
        // is hashed with SHA-256.
        refBody.AddTransform(new XmlDsigExcC14NTransform(PrefixyReference));
        signed.AddReference(refBody);

        // KeyInfo points to the BinarySecurityToken by its wsu:Id instead of embedding the key or
        // certificate.
        var str = doc.CreateElement("wsse", "SecurityTokenReference", NsWsse);
        var strRef = doc.CreateElement("wsse", "Reference", NsWsse);
        strRef.SetAttribute("URI", "#" + tokenId);
        strRef.SetAttribute("ValueType", TypX509V3);
        str.AppendChild(strRef);

        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new KeyInfoNode(str));
        signed.KeyInfo = keyInfo;

        // The Signature element is inserted into the Security header only after it is computed;
        // because it lies outside Body, adding it does not change the signed digest.
        signed.ComputeSignature();
        security.AppendChild(doc.ImportNode(signed.GetXml(), true));
    }

    /// <summary>
    /// Kořenový element s předřazenou XML deklarací.
    /// </summary>
    public static string Serializovat(XmlDocument doc) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + doc.DocumentElement!.OuterXml;

    /// <summary>
    /// Maps the prefixes used by the XPath lookups in Podepsat and in WsuSignedXml, so both can
    /// resolve soapenv, wsse, wsu and v4.
    /// </summary>
    internal static XmlNamespaceManager SpravceJmen(XmlDocument doc)
    {
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("soapenv", NsSoap);
        ns.AddNamespace("wsse", NsWsse);
        ns.AddNamespace("wsu", NsWsu);
        ns.AddNamespace(PrefixyReference, NsEet);
        return ns;
    }

    /// <summary>
    /// Když SignedXml element pro referenci '#id' nenajde, hledá se ještě podle wsu:Id.
    /// </summary>
    private sealed class WsuSignedXml : SignedXml
    {
        public WsuSignedXml(XmlDocument doc) : base(doc) { }

        public override XmlElement? GetIdElement(XmlDocument? document, string idValue)
        {
            // The base lookup comes first, and the XPath over wsu:Id runs only when that lookup
            // finds nothing.
            var element = base.GetIdElement(document, idValue);
            if (element is not null || document is null) return element;
            // An apostrophe would end the quoted literal in the XPath below, so such ids get no
            // match.
            if (idValue.Contains('\'')) return null;

            return document.SelectSingleNode($"//*[@wsu:Id='{idValue}']", SpravceJmen(document)) as XmlElement;
        }
    }
}
