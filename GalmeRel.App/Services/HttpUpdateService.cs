/*
 * Checks a version endpoint for a newer release and downloads it as a zip into the temp folder.
 * CheckForUpdateAsync fetches and deserializes the update info. IsNewerVersion compares it to the
 * entry assembly's version, and DownloadUpdateAsync streams the file to disk while reporting
 * percentage progress. A single static HttpClient is shared by all instances.
 */
using System.Net.Http.Json;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using GalmeRel.Core.Services;

namespace GalmeRel.App.Services;

public class HttpUpdateService : IUpdateService
{
    private const string VersionUrl = "https://portal.example/new/api/apps/galmerel/version";

    private static readonly HttpClient _http = new HttpClient(new HttpClientHandler())
    {
        Timeout = TimeSpan.FromSeconds(30),
        DefaultRequestHeaders =
        {
            ExpectContinue = false,
            UserAgent = { new ProductInfoHeaderValue("Zaucto", Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0") }
        }
    };

    /// <summary>
    /// Three-part version, e.g. 2.1.0. It falls back to 0.0.0 when there is no entry assembly or no
    /// version.
    /// </summary>
    public string CurrentVersion { get; } =
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            // Any failure, whether network, HTTP status or bad JSON, is swallowed and returns
            // null.
            var response = await _http.GetStringAsync(ServerUrl.Resolve(VersionUrl));
            return JsonSerializer.Deserialize<UpdateInfo>(response, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch { return null; }
    }

    public bool IsNewerVersion(UpdateInfo info)
    {
        if (string.IsNullOrWhiteSpace(info.Version)) return false;
        // The comparison is numeric per component, so "1.2.10" is newer than "1.2.9". An
        // unparseable version on either side gives false.
        return System.Version.TryParse(info.Version, out var latest)
            && System.Version.TryParse(CurrentVersion, out var current)
            && latest > current;
    }

    public async Task<string?> DownloadUpdateAsync(UpdateInfo info, Action<int>? progressCallback = null)
    {
        var url = info.Url;
        // A relative URL starting with "/" is prefixed with the portal base before resolving.
        // Absolute URLs pass through unchanged.
        if (url.StartsWith("/", StringComparison.Ordinal)) url = ServerUrl.Resolve("https://portal.example/new" + url);

        var tempDir = Path.Combine(Path.GetTempPath(), "GalmeRel-update");
        Directory.CreateDirectory(tempDir);
        var zipName = "GalmeRel-" + info.Version + ".zip";
        // This rejects versions that would change the path, such as "../x" containing a separator,
        // so the file is always written directly inside tempDir.
        if (zipName != Path.GetFileName(zipName) || zipName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidDataException("Invalid update version: " + info.Version);
        var zipPath = Path.Combine(tempDir, zipName);

        // ResponseHeadersRead returns once headers arrive, letting the body stream to disk in
        // chunks instead of being buffered in memory.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength ?? -1;
        long bytesRead = 0;

        using var stream = await response.Content.ReadAsStreamAsync();
        using var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read));
            bytesRead += read;
            // Progress is reported only when Content-Length is known, e.g. 5,000 of 20,000 bytes
            // reports 25.
            if (totalBytes > 0 && progressCallback != null)
                progressCallback((int)(bytesRead * 100 / totalBytes));
        }

        return zipPath;
    }
}
