/*
 * Talks to a remote sync API over HTTP. It pushes local changes, pulls one page of remote changes
 * after a cursor, and reads account-wide status. One HttpClient built in the constructor sends the
 * credentials and device ID as headers on every call, and one shared set of JSON options handles
 * all serialization. Each public call sends a request and uses EnsureSuccessAsync to turn a
 * non-success status into an HttpRequestException. It then maps a private DTO onto the Core result
 * types, using empty values where strings or lists are missing. SyncOnceAsync runs push, then
 * pull, and reports any failure in its result instead of throwing.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;

namespace GalmeRel.App.Services;

/// <summary>
/// HTTP implementace sync služby — volá sync API (api/zaucto/v1/sync).
/// </summary>
public class HttpSyncService : ISyncService
{
    private const string ApiBase = "https://portal.example/new/api/zaucto/v1/sync";

    private readonly HttpClient _http;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _deviceId;
    private readonly string _deviceName;
    private readonly string _platform;
    private readonly string _appVersion;

    /// <summary>
    /// Web defaults make property matching case-insensitive when reading. Null properties are left
    /// out when writing. The DTOs below also carry explicit JsonPropertyName attributes, and those
    /// take precedence over the naming policy.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Ziskani nebo generovani ID zarizeni (anonymni fingerprint)
    /// </summary>
    public string DeviceId => _deviceId;

    /// <summary>
    /// clientId and clientSecret are required and throw when null. A null deviceId falls back to a
    /// hash of this machine's identity, and a null deviceName falls back to the machine name.
    /// </summary>
    public HttpSyncService(string clientId, string clientSecret,
                            string deviceId,
                            string? deviceName = null,
                            string platform = "windows",
                            string appVersion = "1.0")
    {
        _clientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
        _clientSecret = clientSecret ?? throw new ArgumentNullException(nameof(clientSecret));
        _deviceId = deviceId ?? GenerateDeviceId();
        _deviceName = deviceName ?? Environment.MachineName;
        _platform = platform;
        _appVersion = appVersion;

        // The trailing slash matters: without it, the relative paths "push", "pull" and "status"
        // would replace the last segment of the base address instead of being appended to it.
        _http = new HttpClient { BaseAddress = new Uri(ApiBase + "/"), Timeout = TimeSpan.FromSeconds(30) };
        // These headers go on every request this client sends, so each call is authenticated and
        // attributed to this device without per-request setup.
        _http.DefaultRequestHeaders.Add("X-API-Key", _clientId);
        _http.DefaultRequestHeaders.Add("X-API-Secret", _clientSecret);
        _http.DefaultRequestHeaders.Add("X-Device-Id", _deviceId);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"ZauctoDesktop/{_appVersion}");
    }

    public async Task<SyncPushResult> PushPendingAsync(IEnumerable<SyncChange> changes, CancellationToken ct = default)
    {
        // The anonymous type's property names are already snake_case, so they match the wire
        // format directly.
        var payload = new
        {
            device_id = _deviceId,
            device_name = _deviceName,
            platform = _platform,
            app_version = _appVersion,
            changes = BuildChangesArray(changes)
        };

        // The payload is built before the request is sent, so a change whose PayloadJson is not
        // valid JSON throws a JsonException here and nothing is posted.
        var response = await _http.PostAsJsonAsync("push", payload, SerializerOptions, ct);
        try
        {
            await EnsureSuccessAsync(response, "push");
            var dto = await response.Content.ReadFromJsonAsync<PushResponse>(SerializerOptions, ct);

            // A body that deserializes to null gives a result with zero counts and an empty
            // conflict list, not a null result.
            return new SyncPushResult
            {
                Accepted = dto?.Accepted ?? 0,
                TotalSent = dto?.TotalSent ?? 0,
                Conflicts = dto?.Conflicts?.ConvertAll(c => new SyncConflictInfo
                {
                    EntityId = c.EntityId ?? "",
                    Resolution = c.Resolution ?? "",
                    OtherDevice = c.OtherDevice
                }) ?? new()
            };
        }
        finally { response.Dispose(); }
    }

    public async Task<SyncPullResult> PullRecentAsync(long cursor, int limit = 100, CancellationToken ct = default)
    {
        // The device ID is escaped because it goes into the query string. The server receives it
        // both as a query parameter and as a header.
        var uri = $"pull?cursor={cursor}&limit={limit}&device_id={Uri.EscapeDataString(_deviceId)}";
        var response = await _http.GetAsync(uri, ct);
        try
        {
            await EnsureSuccessAsync(response, "pull");
            var dto = await response.Content.ReadFromJsonAsync<PullResponse>(SerializerOptions, ct);

            // If the body is null, NextCursor keeps the cursor that was passed in, so the caller
            // does not move backwards. If the body exists but lacks next_cursor, the long default
            // of 0 is returned instead.
            var result = new SyncPullResult
            {
                NextCursor = dto?.NextCursor ?? cursor,
                HasMore = dto?.HasMore ?? false
            };

            if (dto?.Changes is not null)
            {
                foreach (var c in dto.Changes)
                {
                    result.Changes.Add(new SyncChange
                    {
                        EntityType = c.EntityType ?? "",
                        EntityId = c.EntityId ?? "",
                        Operation = ParseOperation(c.Operation),
                        PayloadJson = c.Payload?.ToString() ?? "{}",
                        Checksum = c.Checksum ?? ""
                    });
                }
            }

            return result;
        }
        finally { response.Dispose(); }
    }

    /// <summary>
    /// Reports the server's view of registered devices, pending conflicts and total changes.
    /// Missing lists become empty and missing counts become zero.
    /// </summary>
    public async Task<SyncStatusResult> GetStatusAsync(CancellationToken ct = default)
    {
        var response = await _http.GetAsync("status", ct);
        try
        {
            await EnsureSuccessAsync(response, "status");
            var dto = await response.Content.ReadFromJsonAsync<StatusResponse>(SerializerOptions, ct);

            return new SyncStatusResult
            {
                ConflictsPending = dto?.ConflictsPending ?? 0,
                TotalChanges = dto?.TotalChanges ?? 0,
                Devices = dto?.Devices?.ConvertAll(d => new SyncDeviceInfo
                {
                    DeviceId = d.DeviceId ?? "",
                    DeviceName = d.DeviceName,
                    Platform = d.Platform,
                    AppVersion = d.AppVersion,
                    LastSyncedAt = d.LastSyncedAt
                }) ?? new()
            };
        }
        finally { response.Dispose(); }
    }

    /// <summary>
    /// Kombinovany kolo sync: push pending → pull novych.
    /// </summary>
    public async Task<SyncRoundResult> SyncOnceAsync(
        IEnumerable<SyncChange> pendingChanges, long lastPullCursor,
        CancellationToken ct = default)
    {
        // Elapsed covers the whole round, both push and pull, and is set in finally so failed
        // rounds are timed too.
        var start = DateTime.UtcNow;
        var result = new SyncRoundResult();

        try
        {
            // The sequence is copied once, so the caller's enumerable is enumerated only a single
            // time, both for the count check and for the push.
            var pending = new List<SyncChange>(pendingChanges);

            // With no pending changes the push is skipped and result.Push keeps its default value.
            if (pending.Count > 0)
                result.Push = await PushPendingAsync(pending, ct);

            // Fetches only one page of up to 500 changes. If push throws, pull never runs. The
            // caller must store Pull.NextCursor and check Pull.HasMore to decide whether to fetch
            // again.
            result.Pull = await PullRecentAsync(lastPullCursor, 500, ct);
            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            result.Elapsed = DateTime.UtcNow - start;
        }

        return result;
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static List<object> BuildChangesArray(IEnumerable<SyncChange> changes)
    {
        var list = new List<object>();
        foreach (var c in changes)
        {
            // The operation enum name is lowercased, e.g. SyncOperation.Merge becomes "merge",
            // which is the same spelling ParseOperation accepts on the way back.
            list.Add(new
            {
                entity_type = c.EntityType,
                entity_id = c.EntityId,
                operation = c.Operation.ToString().ToLowerInvariant(),
                payload = JsonSerializer.Deserialize<JsonElement>(string.IsNullOrEmpty(c.PayloadJson) ? "{}" : c.PayloadJson),
                checksum = c.Checksum
            });
        }
        return list;
    }

    /// <summary>
    /// Matching ignores case, so "DELETE" maps to Delete. Null, empty or unknown values all map to
    /// Update.
    /// </summary>
    private static SyncOperation ParseOperation(string? op)
    {
        return (op ?? "").ToLowerInvariant() switch
        {
            "create" => SyncOperation.Create,
            "update" => SyncOperation.Update,
            "delete" => SyncOperation.Delete,
            "merge" => SyncOperation.Merge,
            _ => SyncOperation.Update
        };
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string operation)
    {
        // The error body is read only for failed responses and goes into the exception message,
        // e.g. "Sync pull failed: HTTP 401 Unauthorized — <body>". SyncOnceAsync then passes that
        // message on as ErrorMessage.
        if (response.IsSuccessStatusCode) return;

        var body = await response.Content.ReadAsStringAsync();
        throw new HttpRequestException(
            $"Sync {operation} failed: HTTP {(int)response.StatusCode} {response.ReasonPhrase} — {body}");
    }

    /// <summary>
    /// Gives the same value for the same machine name, user name and OS platform. SHA-256 yields 32
    /// bytes, or 64 hex characters. The first 32 characters are kept, lowercased.
    /// </summary>
    private static string GenerateDeviceId()
    {
        var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.Platform}";
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    // ------------------------------------------------------------------
    // DTO records
    // ------------------------------------------------------------------

    private sealed class PushResponse
    {
        [JsonPropertyName("accepted")] public int Accepted { get; set; }
        [JsonPropertyName("total_sent")] public int TotalSent { get; set; }
        [JsonPropertyName("conflicts")] public List<ConflictDto>? Conflicts { get; set; }
    }

    private sealed class ConflictDto
    {
        [JsonPropertyName("entity_id")] public string? EntityId { get; set; }
        [JsonPropertyName("resolution")] public string? Resolution { get; set; }
        [JsonPropertyName("other_device")] public string? OtherDevice { get; set; }
    }

    private sealed class PullResponse
    {
        [JsonPropertyName("changes")] public List<ChangeDto>? Changes { get; set; }
        /// <summary>
        /// This is a non-nullable long, so a response without next_cursor reads as 0.
        /// </summary>
        [JsonPropertyName("next_cursor")] public long NextCursor { get; set; }
        [JsonPropertyName("has_more")] public bool HasMore { get; set; }
    }

    private sealed class ChangeDto
    {
        [JsonPropertyName("entity_type")] public string? EntityType { get; set; }
        [JsonPropertyName("entity_id")] public string? EntityId { get; set; }
        [JsonPropertyName("operation")] public string? Operation { get; set; }
        [JsonPropertyName("payload")] public JsonElement? Payload { get; set; }
        [JsonPropertyName("checksum")] public string? Checksum { get; set; }
    }

    private sealed class StatusResponse
    {
        [JsonPropertyName("devices")] public List<DeviceDto>? Devices { get; set; }
        [JsonPropertyName("conflicts_pending")] public int ConflictsPending { get; set; }
        [JsonPropertyName("total_changes")] public long TotalChanges { get; set; }
    }

    private sealed class DeviceDto
    {
        [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
        [JsonPropertyName("device_name")] public string? DeviceName { get; set; }
        [JsonPropertyName("platform")] public string? Platform { get; set; }
        [JsonPropertyName("app_version")] public string? AppVersion { get; set; }
        /// <summary>
        /// Nullable, so a device that has never synced maps to null rather than to
        /// DateTime.MinValue.
        /// </summary>
        [JsonPropertyName("last_synced_at")] public DateTime? LastSyncedAt { get; set; }
    }
}
