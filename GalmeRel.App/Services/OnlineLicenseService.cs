/*
 * Activates a license against a remote activation endpoint and keeps the local License table in
 * step with it. ActivateOnlineAsync and RefreshAsync both go through PostActivateAsync, which
 * posts an email and machine id and returns the HTTP status together with the parsed body.
 * Activation then replaces the active license rows through SaveLicenseToDbAsync, while refresh
 * only deactivates or extends a row that already exists. Instances built through the public
 * constructor share one static HttpClient.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.Data;

namespace GalmeRel.App.Services;

/// <summary>
/// Implementace IOnlineLicenseService - komunikace s aktivačním serverem
/// </summary>
public class OnlineLicenseService : IOnlineLicenseService, ILicenseRefreshService
{
    private const string ApiBaseUrl = "https://activation.example/new/api/apps/galmerel";
    private const int FreeTierLimitConst = 25;

    /// <summary>
    /// Identifikátor klienta posílaný aktivačnímu serveru
    /// </summary>
    internal const string UserAgent = "Zaucto";

    /// <summary>
    /// Created once per process and reused by every instance built through the public constructor,
    /// so the timeout and default headers are set only here.
    /// </summary>
    private static readonly HttpClient _sharedClient = CreateHttpClient();

    /// <summary>
    /// Vytvoří HttpClient s časovým limitem a UserAgentem nastaveným na úrovni klienta.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        // With a 15-second Timeout a stalled request ends in TaskCanceledException, which both
        // callers catch; ExpectContinue = false sends the POST body at once instead of waiting for
        // a 100-Continue reply.
        HttpClient client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15),
            DefaultRequestHeaders =
            {
                ExpectContinue = false
            }
        };

        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }

    private readonly AppDbContext _db;
    private readonly HttpClient _httpClient;

    public OnlineLicenseService(AppDbContext db)
        : this(db, _sharedClient)
    {
    }

    /// <summary>Konstruktor pro unit testy — umožňuje injectnout HttpClient (např. s mock handlerem).</summary>
    internal OnlineLicenseService(AppDbContext db, HttpClient httpClient)
    {
        _db = db;
        _httpClient = httpClient;
    }

    public int FreeTierLimit => FreeTierLimitConst;

    public async Task<OnlineActivationResult> ActivateOnlineAsync(string email, string machineId)
    {
        try
        {
            var (_, result) = await PostActivateAsync(email, machineId);

            // A null result comes from a body that deserializes to JSON null. A Success = false
            // body arrives here whatever the HTTP status, because PostActivateAsync does not
            // reject failing codes, so the server's own Error text is shown when it has one.
            if (result == null || !result.Success)
            {
                return new OnlineActivationResult
                {
                    Success = false,
                    Error = result?.Error ?? "Neznámá chyba ze serveru."
                };
            }

            // Uložíme licenci do lokální databáze
            await SaveLicenseToDbAsync(result, email, machineId);

            return new OnlineActivationResult
            {
                Success = true,
                LicenseKey = result.LicenseKey,
                CustomerName = result.CustomerName,
                CustomerEmail = result.CustomerEmail,
                LicenseType = result.LicenseType,
                ExpiresAt = ParseDateTime(result.ExpiresAt),
                MaxUsers = result.MaxUsers,
                MaxCompanies = result.MaxCompanies
            };
        }
        catch (HttpRequestException)
        {
            // Connection failures land here; an HttpClient timeout raises TaskCanceledException
            // instead and is handled next.
            return new OnlineActivationResult
            {
                Success = false,
                Error = "Nelze se připojit k aktivačnímu serveru. " +
                        "Zkontrolujte připojení k internetu."
            };
        }
        catch (TaskCanceledException)
        {
            return new OnlineActivationResult
            {
                Success = false,
                Error = "Spojení s aktivačním serverem vypršelo."
            };
        }
        catch (Exception ex)
        {
            // Everything else, including a JsonException from an empty or malformed body or a
            // database error while saving, is reported with its message.
            return new OnlineActivationResult
            {
                Success = false,
                Error = $"Chyba aktivace: {ex.Message}"
            };
        }
    }

    public async Task<int> GetIssuedInvoiceCountThisYearAsync()
    {
        // Counting starts at midnight on 1 January of the current local year, and invoices with no
        // DatumVydani are left out.
        var yearStart = new DateTime(DateTime.Today.Year, 1, 1);
        return await _db.FakturyVydane
            .JenZdanitelnaPlneni() // Vnitropodnikové doklady se do limitu nepočítají
            .CountAsync(f => f.DatumVydani.HasValue && f.DatumVydani.Value >= yearStart);
    }

    public async Task<bool> HasValidLicenseAsync()
    {
        // Any single active row whose ExpiresAt is later than the current local time is enough.
        var license = await _db.License
            .Where(l => l.IsActive && l.ExpiresAt > DateTime.Now)
            .FirstOrDefaultAsync();
        return license != null;
    }

    public async Task RefreshAsync()
    {
        // Only an active row with an empty LicenseKey and a non-empty CustomerName is refreshed.
        // Without such a row, nothing is sent.
        var license = await _db.License
            .Where(l => l.IsActive && l.LicenseKey == "" && l.CustomerName != "")
            .FirstOrDefaultAsync();

        if (license == null)
            return;

        HttpStatusCode statusCode;
        ApiActivateResponse? result;
        try
        {
            (statusCode, result) = await PostActivateAsync(
                license.CustomerName!, license.MachineId ?? "");
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network errors, timeouts and unreadable bodies leave the stored license exactly as
            // it was.
            return;
        }

        // Only a 404 whose body also reports Success = false deactivates the license; other
        // failing statuses or bodies change nothing.
        if (statusCode == HttpStatusCode.NotFound && result is { Success: false })
        {
            license.IsActive = false;
            await _db.SaveChangesAsync();
            return;
        }

        if (result is { Success: true })
        {
            var newExpiresAt = ParseDateTime(result.ExpiresAt);
            // A successful reply with no parseable expiry keeps the old ExpiresAt rather than
            // clearing it.
            if (newExpiresAt is not null)
            {
                license.ExpiresAt = newExpiresAt.Value;
                await _db.SaveChangesAsync();
            }
        }
    }

    private async Task<(HttpStatusCode StatusCode, ApiActivateResponse? Result)> PostActivateAsync(
        string email, string machineId)
    {
        var json = JsonSerializer.Serialize(new { email, machine_id = machineId });

        // Content-Length nastaven explicitně
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        // The header holds the UTF-8 byte count, not the character count. For example, a
        // 40-character JSON string with one accented letter gives 41.
        content.Headers.ContentLength = Encoding.UTF8.GetByteCount(json);

        using var request = new HttpRequestMessage(HttpMethod.Post,
            ServerUrl.Resolve($"{ApiBaseUrl}/activate")) { Content = content };
        // The status is returned as is and the body is parsed whatever the status, so callers
        // decide what a 404 with a JSON body means; an empty body makes Deserialize throw
        // JsonException.
        var response = await _httpClient.SendAsync(request);
        var responseJson = await response.Content.ReadAsStringAsync();
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var result = JsonSerializer.Deserialize<ApiActivateResponse>(responseJson, options);
        return (response.StatusCode, result);
    }

    private async Task SaveLicenseToDbAsync(ApiActivateResponse result, string email, string machineId)
    {
        // Deaktivujeme stávající licence
        var existing = await _db.License.Where(l => l.IsActive).ToListAsync();
        // These rows are only marked inactive in the change tracker. They are written together
        // with the new row by the single SaveChangesAsync below, so the new license ends up as the
        // only active row.
        foreach (var lic in existing)
            lic.IsActive = false;

        // Mapujeme LicenseType string na enum

        LicenseType licenseType = (result.LicenseType ?? "standard").ToLowerInvariant() switch
        {
            "professional" => LicenseType.Professional,
            "enterprise" => LicenseType.Enterprise,
            _ => LicenseType.Standard
        };

        // Type matching ignores case, so PROFESSIONAL maps to Professional, while null or an
        // unknown value such as trial becomes Standard. Missing fields fall back as follows: the
        // key becomes empty, which makes the row one that RefreshAsync can pick up; the name
        // becomes the email; the expiry becomes one year from now; and a MaxUsers or MaxCompanies
        // of zero or less becomes 5 or 10.
        var license = new LicenseInfo
        {
            LicenseKey = result.LicenseKey ?? "",
            CustomerName = result.CustomerName ?? email,
            LicenseType = licenseType,
            ActivatedAt = DateTime.Now,
            ExpiresAt = ParseDateTime(result.ExpiresAt) ?? DateTime.Now.AddDays(365),
            MaxUsers = result.MaxUsers > 0 ? result.MaxUsers : 5,
            MaxCompanies = result.MaxCompanies > 0 ? result.MaxCompanies : 10,
            MachineId = machineId,
            IsActive = true
        };

        _db.License.Add(license);
        await _db.SaveChangesAsync();
    }

    private static DateTime? ParseDateTime(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return null;
        // Parsing uses the current culture's rules, and an unparseable value gives null, the same
        // as a missing one.
        return DateTime.TryParse(value, out var dt) ? dt : null;
    }

    private class ApiActivateResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? LicenseKey { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerEmail { get; set; }
        public string? LicenseType { get; set; }
        /// <summary>
        /// Only the expiry is mapped explicitly, to expires_at; the other properties bind by name,
        /// ignoring case.
        /// </summary>
        [JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }
        public int MaxUsers { get; set; }
        public int MaxCompanies { get; set; }
    }
}
