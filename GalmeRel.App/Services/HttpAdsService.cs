using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;

namespace GalmeRel.App.Services;

/// <summary>
/// Fetches ads from the GalmeRel ads endpoint, caches the payload and images
/// locally (so the app works offline), and reports banner clicks.
/// </summary>
public class HttpAdsService : IAdsService
{
    // The click endpoint is name-prefixed because `ads/{id}` is already RESTful and
    // taken by PUT/DELETE.
    public const string AdsUrl = "https://vendor.example/new/api/apps/galmerel/ads";
    public const string ClickUrlTemplate = "https://vendor.example/new/api/apps/galmerel/ads/{0}/click";

    // Shared client: 100-Continue is disabled, otherwise a POST waits for the
    // server's 100 Continue before sending the body.
    private static readonly HttpClient _http = CreateHttpClient();

    private static HttpClient CreateHttpClient()
    {
        // The five-second timeout lets a slow endpoint quickly fall through to the cached payload.
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(5) }; // ads are optional — fail fast to cache
        // Without this, a POST would wait for the server's 100 Continue before sending the body.
        h.DefaultRequestHeaders.ExpectContinue = false;
        h.DefaultRequestHeaders.UserAgent.ParseAdd("Zaucto");
        return h;
    }
    private static readonly JsonSerializerOptions _jsonOpts = new() { PropertyNameCaseInsensitive = true };

    private static string CachePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zaucto", "ads-cache.json");

    public async Task<AdsPayload> GetActiveAsync()
    {
        try
        {
            var json = await _http.GetStringAsync(ServerUrl.Resolve(AdsUrl));
            var payload = JsonSerializer.Deserialize<AdsPayload>(json, _jsonOpts)
                ?? throw new InvalidDataException("Empty ads payload");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                // The raw JSON is cached only after it parses, so a payload that fails to
                // deserialize leaves the previous cache for the fallback below.
                await File.WriteAllTextAsync(CachePath, json);
            }
            catch { }

            // This is deliberately not awaited, so images download in the background and its
            // errors are swallowed inside.
            _ = CacheImagesAsync(payload.Ads);
            return payload;
        }
        catch (Exception)
        {
            // The exception is discarded; any failure, including bad JSON, falls back to the
            // cache.
            try
            {
                if (File.Exists(CachePath))
                {
                    var cached = JsonSerializer.Deserialize<AdsPayload>(
                        await File.ReadAllTextAsync(CachePath), _jsonOpts);
                    if (cached != null) return cached;
                }
            }
            catch { }

            // An empty payload is the last fallback, so this method never throws.
            return new AdsPayload();
        }
    }

    public async Task ReportClickAsync(int adId)
    {
        // Ids that are zero or negative are never reported.
        if (adId <= 0) return;
        try
        {
            var url = ServerUrl.Resolve(string.Format(ClickUrlTemplate, adId));
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            // The empty body makes the POST carry a content length of zero.
            req.Content = new StringContent(string.Empty);
            using var resp = await _http.SendAsync(req);
        }
        catch (Exception)
        {
            // Non-critical; swallow
        }
    }

    private static async Task CacheImagesAsync(IEnumerable<AdBanner> ads)
    {
        var cacheDir = Path.Combine(Path.GetDirectoryName(CachePath)!, "ads-images");
        try { Directory.CreateDirectory(cacheDir); } catch { return; }

        foreach (var ad in ads)
        {
            if (string.IsNullOrWhiteSpace(ad.ImageUrl)) continue;
            // The file name is the SHA-1 of the URL plus its extension, so the same URL always
            // maps to the same file and is fetched only once.
            var fileName = Sha1(ad.ImageUrl) + Path.GetExtension(ad.ImageUrl);
            var path = Path.Combine(cacheDir, fileName);
            // A file that already exists is never downloaded again, even if the image behind the
            // URL changes.
            if (File.Exists(path)) continue;

            try
            {
                var bytes = await _http.GetByteArrayAsync(ad.ImageUrl);
                await File.WriteAllBytesAsync(path, bytes);
            }
            catch { }
        }
    }

    private static string Sha1(string input)
    {
        var hash = SHA1.HashData(Encoding.UTF8.GetBytes(input));
        var sb = new StringBuilder(40);
        // This gives 20 hash bytes, each as two lowercase hex digits, making 40 characters.
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
