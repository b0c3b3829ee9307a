/*
 * Holds one backup file's path, name, creation time, size and reason code, with display texts
 * derived from the code and from the size.
 */
namespace GalmeRel.Core.Models;

public class BackupInfo
{
    public string Path { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public long SizeBytes { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string ReasonText => Reason switch
    {
        "manual" => "ruční",
        "auto" => "automatická",
        "pre-restore" => "před obnovením",
        "pre-import" => "před importem",
        _ => Reason,
    };
    /// <summary>
    /// Example: 1536 bytes is at least 1024 but below 1024 * 1024, so it shows as 1536 / 1024 = 1.5
    /// kB.
    /// </summary>
    public string SizeFormatted => SizeBytes switch
    {
        < 1024 => $"{SizeBytes} B",
        < 1024 * 1024 => $"{Math.Round(SizeBytes / 1024.0, 1)} kB",
        _ => $"{Math.Round(SizeBytes / 1024.0 / 1024.0, 1)} MB",
    };
}
