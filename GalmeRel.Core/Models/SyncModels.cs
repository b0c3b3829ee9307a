/*
 * Data carriers for device synchronization, with no logic of their own. A push reports accepted
 * and conflicting changes. A pull returns SyncChange items together with a cursor and a HasMore
 * flag. A round result bundles both with elapsed time and error text. Non-nullable strings start
 * empty and lists start empty, so callers can read them without null checks.
 */
using GalmeRel.Core.Enums;
using System.Text.Json.Serialization;

namespace GalmeRel.Core.Models;

public class SyncChange
{
    public SyncOperation Operation { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public string Checksum { get; set; } = string.Empty;
}

public class SyncPushResult
{
    public int Accepted { get; set; }
    public int TotalSent { get; set; }
    public List<SyncConflictInfo> Conflicts { get; set; } = new();
}

public class SyncPullResult
{
    public List<SyncChange> Changes { get; set; } = new();
    /// <summary>
    /// The pull hands back this position together with HasMore; the two are set independently of
    /// each other.
    /// </summary>
    public long NextCursor { get; set; }
    public bool HasMore { get; set; }
}

public class SyncConflictInfo
{
    public string EntityId { get; set; } = string.Empty;
    public string Resolution { get; set; } = string.Empty;
    public string? OtherDevice { get; set; }
}

public class SyncStatusResult
{
    public List<SyncDeviceInfo> Devices { get; set; } = new();
    public int ConflictsPending { get; set; }
    public long TotalChanges { get; set; }
}

public class SyncDeviceInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string? DeviceName { get; set; }
    public string? Platform { get; set; }
    public string? AppVersion { get; set; }
    public DateTime? LastSyncedAt { get; set; }
}

public class SyncRoundResult
{
    public SyncPushResult Push { get; set; } = new();
    public SyncPullResult Pull { get; set; } = new();
    public TimeSpan Elapsed { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
