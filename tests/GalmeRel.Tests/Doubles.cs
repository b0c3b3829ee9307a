using GalmeRel.Core.Eet;
using GalmeRel.Core.Services;

namespace GalmeRel.Tests;

/// <summary>For HttpAresLookupService (the ARES server is outside): knows one company.</summary>
sealed class TestAres : IAresLookupService
{
    public Task<(AresCompanyInfo? Info, string? Error)> LookupAsync(string ico, CancellationToken ct = default) =>
        Task.FromResult<(AresCompanyInfo?, string?)>(ico == "25596641"
            ? (new AresCompanyInfo(ico, "Alfa s.r.o.", "CZ25596641", "Dlouhá 1", "Praha", "11000", "112", null, true, null, null, null), null)
            : (null, "IČO nenalezeno"));

    public bool IsValidIco(string ico) => ico.Length == 8 && ico.All(char.IsDigit);
}

/// <summary>For OnlineLicenseService where a test activates (it posts to the licence server's fixed URL): refuses.</summary>
sealed class RefusingOnlineLicense : IOnlineLicenseService
{
    public Task<OnlineActivationResult> ActivateOnlineAsync(string email, string machineId) =>
        Task.FromResult(new OnlineActivationResult { Success = false, Error = "Licence nebyla nalezena." });
    public Task<int> GetIssuedInvoiceCountThisYearAsync() => Task.FromResult(0);
    public int FreeTierLimit => 25;
    public Task<bool> HasValidLicenseAsync() => Task.FromResult(false);
}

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
