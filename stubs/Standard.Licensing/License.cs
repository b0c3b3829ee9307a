// Stand-in for the Standard.Licensing library, which no registry here serves. It holds only the
// members that GalmeRel.Data's EfLicenseService calls. It does the real checks: the licence XML's
// expiry, and its ECDSA P-256 / SHA-256 signature (DER, base64 in <Signature>) over the UTF-8
// bytes of the <License> element without <Signature>, verified against the public key that the
// caller passes. Anything it cannot read or verify fails.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Standard.Licensing.Validation;

namespace Standard.Licensing;

public enum LicenseType
{
    Trial = 1,
    Standard = 2,
}

public sealed class Customer
{
    public string? Name { get; init; }
}

public sealed class LicenseAttributes
{
    private readonly XElement? _element;

    internal LicenseAttributes(XElement? element) => _element = element;

    /// <summary>Value of the attribute with this name, or null.</summary>
    public string? Get(string name) =>
        _element?.Elements("Attribute").FirstOrDefault(a => (string?)a.Attribute("name") == name)?.Value;
}

public sealed class License
{
    private readonly XElement _xml;

    private License(XElement xml) => _xml = xml;

    /// <summary>Reads a licence from its XML text; throws when it is not a licence.</summary>
    public static License Load(string xml)
    {
        var element = XElement.Parse(xml, LoadOptions.None);
        if (element.Name.LocalName != "License")
            throw new FormatException("Soubor není licence.");
        return new License(element);
    }

    public LicenseType Type =>
        Enum.TryParse<LicenseType>(_xml.Element("Type")?.Value, true, out var type) ? type : LicenseType.Standard;

    public Customer? Customer =>
        _xml.Element("Customer") is { } c ? new Customer { Name = c.Element("Name")?.Value } : null;

    /// <summary>Expiry; a licence without a readable date is treated as already expired.</summary>
    public DateTime Expiration =>
        DateTime.TryParse(_xml.Element("Expiration")?.Value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? d
            : DateTime.MinValue;

    public LicenseAttributes AdditionalAttributes => new(_xml.Element("LicenseAttributes"));

    public IStartValidationChain Validate() => new ValidationChain(this);

    internal bool VerifySignature(string publicKeyBase64)
    {
        var signature = _xml.Element("Signature")?.Value;
        if (string.IsNullOrWhiteSpace(signature)) return false;

        var signed = new XElement(_xml);
        signed.Element("Signature")?.Remove();
        var data = Encoding.UTF8.GetBytes(signed.ToString(SaveOptions.DisableFormatting));

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
        return ecdsa.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
    }
}
