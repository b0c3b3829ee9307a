// Stand-in for the App's DpapiSecretProtector, whose Windows DPAPI this machine lacks; for runs
// here only (the App keeps DPAPI). It protects nothing: the text is stored as Base64 behind a
// marker, and, as DPAPI does for another user's data, text it did not make gives null.
using System.Text;
using GalmeRel.Core.Services;

namespace GalmeRel.Stubs;

public sealed class PlainSecretProtector : ISecretProtector
{
    private const string Znacka = "plain:";

    public string Zasifrovat(string text) => Znacka + Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    public string? Desifrovat(string sifra)
    {
        if (!sifra.StartsWith(Znacka, StringComparison.Ordinal)) return null;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(sifra[Znacka.Length..])); }
        catch (FormatException) { return null; }
    }
}
