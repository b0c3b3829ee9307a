/*
 * Authenticates and manages user accounts stored in AppDbContext's Uzivatele set, hashing and
 * checking passwords with BCrypt. Login finds the user by exact login, then checks the active
 * flag, the lock and the password in that order, and saves the failed-attempt count and lock
 * expiry. Every other mutating method loads the user through the same context, changes tracked
 * properties and saves once. All timestamps use local DateTime.Now.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Data.Services;

public class EfAuthService : IAuthService
{
    private readonly AppDbContext _db;

    // Nastavení zámku
    private const int MaxFailedAttempts = 5;
    private const int LockoutMinutes = 15;
    private const string NeplatnePrihlaseni = "Neplatné přihlašovací jméno nebo heslo.";

    public EfAuthService(AppDbContext db) => _db = db;

    /// <summary>
    /// Returns either a user or an error message, never both. A failed password check still writes
    /// to the database.
    /// </summary>
    public async Task<(Uzivatel? User, string? Error)> LoginAsync(string login, string password)
    {
        var user = await _db.Uzivatele
            .FirstOrDefaultAsync(u => u.Login == login);

        if (user is null)
            return (null, NeplatnePrihlaseni);

        if (!user.IsActive)
            return (null, "Účet je deaktivován.");

        if (user.IsLocked)
            return (null, $"Účet je zamčený. Zkuste to za {(user.LockedUntil!.Value - DateTime.Now).Minutes + 1} minut.");

        if (!BCrypt.Net.BCrypt.Verify(password, user.PasswordHash))
        {
            // The counter is not cleared when a lock is set; only a successful login or
            // ResetPasswordAsync sets it back to zero.
            user.FailedLoginAttempts++;

            if (user.FailedLoginAttempts >= MaxFailedAttempts)
            {
                user.LockedUntil = DateTime.Now.AddMinutes(LockoutMinutes);
                await _db.SaveChangesAsync();
                return (null, $"Příliš mnoho pokusů. Účet zamčen na {LockoutMinutes} minut.");
            }

            await _db.SaveChangesAsync();
            // Stejná zpráva jako pro neznámý login, aby z ní nešlo poznat, který login existuje.
            return (null, NeplatnePrihlaseni);
        }

        // Úspěšné přihlášení
        user.FailedLoginAttempts = 0;
        // A successful login clears the failure count and any lock.
        user.LockedUntil = null;
        user.LastLogin = DateTime.Now;
        await _db.SaveChangesAsync();

        return (user, null);
    }

    public async Task<Uzivatel> RegisterAsync(string jmeno, string prijmeni, string login, string password, UserRole role)
    {
        // The login must be unique; a duplicate throws instead of returning an error.
        if (await _db.Uzivatele.AnyAsync(u => u.Login == login))
            throw new InvalidOperationException($"Uživatel s loginem '{login}' již existuje.");

        var user = new Uzivatel
        {
            Jmeno = jmeno,
            Prijmeni = prijmeni,
            Login = login,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(password),
            Role = role,
            CreatedAt = DateTime.Now
        };

        _db.Uzivatele.Add(user);
        await _db.SaveChangesAsync();
        return user;
    }

    /// <summary>
    /// Returns false both for an unknown id and a wrong old password, without telling the caller
    /// which. Lock state is left unchanged.
    /// </summary>
    public async Task<bool> ChangePasswordAsync(int userId, string oldPassword, string newPassword)
    {
        var user = await _db.Uzivatele.FindAsync(userId);
        if (user is null) return false;

        if (!BCrypt.Net.BCrypt.Verify(oldPassword, user.PasswordHash))
            return false;

        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// This is the admin path: it needs no old password, also unlocks the account, and does nothing
    /// for an unknown id.
    /// </summary>
    public async Task ResetPasswordAsync(int userId, string newPassword)
    {
        var user = await _db.Uzivatele.FindAsync(userId);
        if (user is null) return;

        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        user.FailedLoginAttempts = 0;
        user.LockedUntil = null;
        await _db.SaveChangesAsync();
    }

    public async Task<List<Uzivatel>> GetAllUsersAsync()
        => await _db.Uzivatele.OrderBy(u => u.Prijmeni).ThenBy(u => u.Jmeno).ToListAsync();

    /// <summary>
    /// Copies only these profile fields, so the password hash, lock and attempt counter can't be
    /// changed through this method.
    /// </summary>
    public async Task UpdateUserAsync(Uzivatel user)
    {
        var existing = await _db.Uzivatele.FindAsync(user.Id);
        if (existing is null) return;

        existing.Jmeno = user.Jmeno;
        existing.Prijmeni = user.Prijmeni;
        existing.Email = user.Email;
        existing.Login = user.Login;
        existing.Role = user.Role;
        existing.IsActive = user.IsActive;

        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// The row is kept; LoginAsync then rejects the account as deactivated.
    /// </summary>
    public async Task DeactivateUserAsync(int userId)
    {
        var user = await _db.Uzivatele.FindAsync(userId);
        if (user is null) return;
        user.IsActive = false;
        await _db.SaveChangesAsync();
    }

    public async Task<bool> HasAnyUserAsync()
        => await _db.Uzivatele.AnyAsync();

    /// <summary>
    /// Only active super admins count.
    /// </summary>
    public async Task<bool> HasSuperAdminAsync()
        => await _db.Uzivatele.AnyAsync(u => u.Role == UserRole.SuperAdmin && u.IsActive);
}
