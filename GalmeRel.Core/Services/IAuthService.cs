using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Services;

/// <summary>
/// Service pro autentizaci a správu uživatelů.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Přihlášení uživatele.
    /// </summary>
    /// <returns>Uživatel nebo chybová zpráva.</returns>
    Task<(Uzivatel? User, string? Error)> LoginAsync(string login, string password);

    /// <summary>
    /// Registrace nového uživatele.
    /// </summary>
    Task<Uzivatel> RegisterAsync(string jmeno, string prijmeni, string login, string password, UserRole role);

    /// <summary>
    /// Změna hesla uživatele.
    /// </summary>
    Task<bool> ChangePasswordAsync(int userId, string oldPassword, string newPassword);

    /// <summary>
    /// Reset hesla uživatele (admin akce).
    /// </summary>
    Task ResetPasswordAsync(int userId, string newPassword);

    /// <summary>
    /// Načte všechny uživatele.
    /// </summary>
    Task<List<Uzivatel>> GetAllUsersAsync();

    /// <summary>
    /// Aktualizuje uživatelská data.
    /// </summary>
    Task UpdateUserAsync(Uzivatel user);

    /// <summary>
    /// Deaktivuje uživatele.
    /// </summary>
    Task DeactivateUserAsync(int userId);

    /// <summary>
    /// Kontrola zda existuje aspoň jeden uživatel.
    /// </summary>
    Task<bool> HasAnyUserAsync();

    /// <summary>
    /// Kontrola zda existuje SuperAdmin.
    /// </summary>
    Task<bool> HasSuperAdminAsync();
}
