namespace GalmeRel.Core.Models;

/// <summary>
/// Operace offline synchronizace.
/// </summary>
public enum SyncOperation
{
    /// <summary>
    /// Values are fixed because sync operations travel to and from the server as numbers.
    /// </summary>
    Create = 0,
    Update = 1,
    Delete = 2,
    /// <summary>Sloučení změn.</summary>
    Merge = 3
}
