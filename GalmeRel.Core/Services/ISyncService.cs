using GalmeRel.Core.Models;

namespace GalmeRel.Core.Services;

/// <summary>
/// Service pro offline synchronizaci se serverem.
/// </summary>
public interface ISyncService
{
    /// <summary>Identifikator zarizeni.</summary>
    string DeviceId { get; }

    /// <summary>Odesle pending zmeny.</summary>
    Task<SyncPushResult> PushPendingAsync(IEnumerable<SyncChange> changes, CancellationToken ct = default);

    /// <summary>Nacte zmeny od pull cursoru.</summary>
    Task<SyncPullResult> PullRecentAsync(long cursor, int limit = 100, CancellationToken ct = default);

    /// <summary>Status synchronizace.</summary>
    Task<SyncStatusResult> GetStatusAsync(CancellationToken ct = default);

    /// <summary>Push + pull v jednom kole.</summary>
    Task<SyncRoundResult> SyncOnceAsync(IEnumerable<SyncChange> pendingChanges, long lastPullCursor, CancellationToken ct = default);
}
