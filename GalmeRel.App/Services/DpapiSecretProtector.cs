using System.Security.Cryptography;
using System.Text;
using GalmeRel.Core.Services;

namespace GalmeRel.App.Services;

/// <summary>
/// Ochrana tajemství pomocí Windows DPAPI (CurrentUser): údaje certifikátu EET
/// nejsou v databázi čitelné ani má-li na ni někdo přístup. Svázáno s Windows účtem;
/// při přenosu počítače se certifikát vloží znovu.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    // Neutajovaný, ale evoluce-stálý spojovací řetězec — změna by znemožnila rozluštit
    // už uložené certifikáty, proto KONSTANTA (ne verze aplikace).
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("Zaucto.EET.certifikat.v1");

    public string Zasifrovat(string text)
    {
        // Only the same Windows user with the same entropy bytes can decrypt this; the result is
        // Base64 so it can be stored as text.
        var chraneno = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropie, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(chraneno);
    }

    /// <summary>
    /// Returns null instead of throwing, so callers must treat null as a certificate that needs to
    /// be entered again.
    /// </summary>
    public string? Desifrovat(string sifra)
    {
        try
        {
            var bajty = ProtectedData.Unprotect(Convert.FromBase64String(sifra), Entropie, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bajty);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Jiný uživatel/stroj, nebo poškozená data
            return null;
        }
    }
}
