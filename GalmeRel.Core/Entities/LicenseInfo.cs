using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Entities;

/// <summary>
/// Informace o licenci - uložena v databázi.
/// </summary>
public class LicenseInfo
{
    public int Id { get; set; }

    public string CustomerName { get; set; } = string.Empty;

    public string? LicenseKey { get; set; }

    /// <summary>
    /// Local time, and the same clock is used by IsExpired and DaysRemaining.
    /// </summary>
    public DateTime ActivatedAt { get; set; } = DateTime.Now;

    public LicenseType LicenseType { get; set; } = LicenseType.Trial;

    public DateTime ExpiresAt { get; set; }

    public int MaxUsers { get; set; } = 1;
    public int MaxCompanies { get; set; } = 1;
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Machine ID pro vazbu licence k zařízení.
    /// </summary>
    public string? MachineId { get; set; }

    // Pomocné vlastnosti — pracují s DateTime.Now
    public bool IsExpired => DateTime.Now > ExpiresAt;
    /// <summary>
    /// TimeSpan.Days truncates, so 2 days 23 hours left gives 2. An expired licence gives 0, never
    /// a negative number.
    /// </summary>
    public int DaysRemaining => Math.Max(0, (ExpiresAt - DateTime.Now).Days);
    public bool IsTrial => LicenseType == LicenseType.Trial;
}
