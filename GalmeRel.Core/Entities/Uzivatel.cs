using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Entities;

/// <summary>
/// Uživatel systému.
/// </summary>
public class Uzivatel
{
    public int Id { get; set; }

    public string Jmeno { get; set; } = string.Empty;
    public string Prijmeni { get; set; } = string.Empty;
    public string Login { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string PasswordHash { get; set; } = string.Empty;
    public UserRole Role { get; set; } = UserRole.Ucetni;
    /// <summary>
    /// CeleJmeno trims the joined name, so an empty Prijmeni leaves no trailing space.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// CreatedAt and IsLocked use local DateTime.Now, so LockedUntil must be compared in local
    /// time.
    /// </summary>
    public DateTime? LastLogin { get; set; }

    // Jméno + Příjmení spojené
    public string CeleJmeno => $"{Jmeno} {Prijmeni}".Trim();

    // Ochrana přihlášení
    /// <summary>Počet neúspěšných pokusů o přihlášení.</summary>
    public int FailedLoginAttempts { get; set; }

    /// <summary>Konec zámku účtu; null = nezamčen; v minulosti = zámek vypršel.</summary>
    public DateTime? LockedUntil { get; set; }

    /// <summary>Token pro obnovu hesla.</summary>
    public string? PasswordResetToken { get; set; }

    /// <summary>Platnost tokenu pro obnovu hesla.</summary>
    public DateTime? PasswordResetExpiry { get; set; }

    /// <summary>True pokud <see cref="LockedUntil"/> > Now.</summary>
    public bool IsLocked => LockedUntil is not null && LockedUntil > DateTime.Now;
}
