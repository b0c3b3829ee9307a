using GalmeRel.Core.Eet;

namespace GalmeRel.Tests;

/// <summary>EET gateway stand-in: answers every message with the reply it is given and keeps what was sent.</summary>
sealed class TestEetTransport(string odpoved) : IEetTransport
{
    public List<string> Odeslane { get; } = new();
    public Task<EetHttpOdpoved> PoslatAsync(Uri url, string soapXml, CancellationToken ct)
    {
        Odeslane.Add(soapXml);
        return Task.FromResult(new EetHttpOdpoved(200, odpoved, "gtid-1"));
    }
}
