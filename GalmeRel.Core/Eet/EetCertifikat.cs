using System.Security.Cryptography.X509Certificates;

namespace GalmeRel.Core.Eet;

/// <summary>Načítání certifikátu pokladny EET z souboru .p12/.pfx.</summary>
public static class EetCertifikat
{
    /// <summary>
    /// Načte certifikát a ověří, že obsahuje soukromý klíč a RSA veřejný klíč. Špatné heslo i poškozený
    /// soubor hlásí jako InvalidOperationException.
    /// </summary>
    public static X509Certificate2 Nacist(string cesta, string heslo)
    {
        // Checked up front so a missing file gives FileNotFoundException instead of a
        // cryptographic error.
        if (string.IsNullOrWhiteSpace(cesta) || !File.Exists(cesta))
            throw new FileNotFoundException("Soubor s certifikátem EET neexistuje.", cesta);

        X509Certificate2 cert;
        try
        {
            // EphemeralKeySet keeps the private key in memory and writes nothing to the key store.
            cert = X509CertificateLoader.LoadPkcs12FromFile(
                cesta,
                heslo,
                X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            throw new InvalidOperationException("Certifikát nejde otevřít — špatné heslo nebo poškozený soubor.", ex);
        }

        // Signing needs the private key, and it must be RSA.
        if (!cert.HasPrivateKey || cert.GetRSAPublicKey() is null)
        {
            // The rejected certificate is disposed here because the caller never receives it.
            cert.Dispose();
            throw new InvalidOperationException("Soubor neobsahuje soukromý RSA klíč — vyberte pokladní certifikát .p12 z DIS+.");
        }

        return cert;
    }

    /// <summary>Jednoduché jméno subjektu certifikátu.</summary>
    public static string Eic(X509Certificate2 cert) =>
        cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
}
