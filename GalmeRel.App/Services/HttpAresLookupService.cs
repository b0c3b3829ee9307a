/*
 * Looks up a company in the ARES REST API by IČO and returns either the parsed info or a Czech
 * error message for the user. The number is normalized and checksum-checked through AresParser
 * before any request. Request, HTTP status and parse failures are all turned into messages instead
 * of exceptions.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using GalmeRel.Core.Services;

namespace GalmeRel.App.Services;

public class HttpAresLookupService : IAresLookupService
{
    private static HttpClient CreateClient()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        h.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        h.DefaultRequestHeaders.UserAgent.ParseAdd("GalmeRel/1.0");
        h.DefaultRequestHeaders.ExpectContinue = false; // GET nemá tělo — nečekat na 100 Continue
        return h;
    }
    private static readonly HttpClient _http = CreateClient();

    // ARES REST API: https://ares.gov.cz/ekonomicke-subjekty-v-be/rest/ekonomicke-subjekty/{ICO}
    private const string BaseUrl = "https://ares.gov.cz/ekonomicke-subjekty-v-be/rest/ekonomicke-subjekty/";

    public bool IsValidIco(string ico) => AresParser.IsValidIco(ico);

    public async Task<(AresCompanyInfo? Info, string? Error)> LookupAsync(string ico, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ico))
            return (null, "Zadejte IČO.");

        // Later steps, including the request URL and the parser, use the normalized form, not the
        // raw input.
        var normalized = AresParser.Normalize(ico);
        if (!AresParser.IsValidIco(normalized))
            return (null, "Neplatné IČO (špatný kontrolní součet).");

        try
        {
            using var resp = await _http.GetAsync(ServerUrl.Resolve(BaseUrl + Uri.EscapeDataString(normalized)), ct);
            // Not found is tested before IsSuccessStatusCode so that a 404 gets its own message
            // rather than the generic status code one.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return (null, "IČO nenalezeno v ARES.");
            if (!resp.IsSuccessStatusCode)
                return (null, $"ARES server vrátil chybu {(int)resp.StatusCode}.");

            var json = await resp.Content.ReadAsStringAsync(ct);
            var info = AresParser.Parse(json, normalized);
            if (info == null)
                return (null, "ARES vrátil neplatnou odpověď.");

            return (info, null);
        }
        catch (TaskCanceledException)
        {
            // This covers both the six-second client timeout and cancellation through ct, so a
            // caller's cancellation is also reported as a timeout.
            return (null, "ARES neodpovídá (timeout). Zkuste to za chvíli.");
        }
        catch (HttpRequestException hx)
        {
            return (null, "Nelze kontaktovat ARES: " + hx.Message);
        }
        catch (Exception ex)
        {
            return (null, "Neočekávaná chyba: " + ex.Message);
        }
    }
}
