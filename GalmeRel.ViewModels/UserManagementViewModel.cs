/*
 * Runs a user-administration screen: it loads every user from the auth service into Users and
 * offers commands to create, edit and deactivate users and to reset a password. AddUser or
 * EditUser fill the shared Edit* fields and set IsEditing, then SaveUserAsync registers or updates
 * depending on _editingUserId. Password reset uses its own panel, opened by OpenResetPassword and
 * confirmed against whichever user is selected at that moment. Load failures go to ErrorMessage,
 * other failures to toasts.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class UserManagementViewModel : ViewModelBase
{
    private readonly IAuthService _authService;

    public ObservableCollection<Uzivatel> Users { get; } = new();

    [ObservableProperty] private Uzivatel? _selectedUser;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editJmeno = string.Empty;
    [ObservableProperty] private string _editPrijmeni = string.Empty;
    [ObservableProperty] private string? _editEmail;
    [ObservableProperty] private string _editLogin = string.Empty;
    [ObservableProperty] private string _editPassword = string.Empty;
    [ObservableProperty] private UserRole _editRole = UserRole.Ucetni;
    [ObservableProperty] private bool _isResetPasswordVisible;
    [ObservableProperty] private string _newPassword = string.Empty;

    /// <summary>
    /// Null means the form creates a new user; a value is the Id of the user being updated. Only
    /// AddUser and EditUser set it.
    /// </summary>
    private int? _editingUserId;

    public UserManagementViewModel(IAuthService authService)
    {
        _authService = authService;
    }

    /// <summary>
    /// Every role is offered in the role picker. Each read builds a new list.
    /// </summary>
    public IReadOnlyList<UserRole> RoleValues =>
        Enum.GetValues<UserRole>().ToList();

    public override async Task InitializeAsync()
    {
        await LoadUsersAsync();
    }

    [RelayCommand]
    private async Task LoadUsersAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            var users = await _authService.GetAllUsersAsync();
            // The list is cleared only after the fetch returns, so a failed load keeps the rows
            // already shown.
            Users.Clear();
            foreach (var u in users)
                Users.Add(u);
        }
        catch (Exception ex)
        {
            // Load errors go to ErrorMessage, unlike the other commands, which show toasts.
            ErrorMessage = $"Chyba: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void AddUser()
    {
        // Clearing the id sends the next save down the registration path.
        _editingUserId = null;
        EditJmeno = string.Empty;
        EditPrijmeni = string.Empty;
        EditEmail = null;
        EditLogin = string.Empty;
        EditPassword = string.Empty;
        EditRole = UserRole.Ucetni;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditUser()
    {
        if (SelectedUser is null)
        {
            ShowToast("Vyberte uživatele.");
            return;
        }

        _editingUserId = SelectedUser.Id;
        EditJmeno = SelectedUser.Jmeno;
        EditPrijmeni = SelectedUser.Prijmeni;
        EditEmail = SelectedUser.Email;
        EditLogin = SelectedUser.Login;
        // The edit path of SaveUserAsync never reads EditPassword, so editing a user does not
        // change their password.
        EditPassword = string.Empty;
        EditRole = SelectedUser.Role;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveUserAsync()
    {
        // Both paths require a first name and login; the surname and email may be empty.
        if (string.IsNullOrWhiteSpace(EditJmeno) || string.IsNullOrWhiteSpace(EditLogin))
        {
            ShowToast("Jméno a login jsou povinné.");
            return;
        }

        try
        {
            // The update object is built fresh from the form fields with IsActive set to true, not
            // copied from SelectedUser.
            if (_editingUserId.HasValue)
            {
                // Editace
                var user = new Uzivatel
                {
                    Id = _editingUserId.Value,
                    Jmeno = EditJmeno.Trim(),
                    Prijmeni = EditPrijmeni.Trim(),
                    Email = EditEmail?.Trim(),
                    Login = EditLogin.Trim(),
                    Role = EditRole,
                    IsActive = true
                };
                await _authService.UpdateUserAsync(user);
                ShowToast("Uživatel upraven.");
            }
            else
            {
                // Nový uživatel
                if (string.IsNullOrWhiteSpace(EditPassword) || EditPassword.Length < 6)
                {
                    // Applies to new users only; for example "abcde" (five characters) or six
                    // spaces are both rejected here.
                    ShowToast("Heslo musí mít alespoň 6 znaků.");
                    return;
                }

                var novy = await _authService.RegisterAsync(EditJmeno.Trim(), EditPrijmeni.Trim(), EditLogin.Trim(), EditPassword, EditRole);
                // Registrace e-mail nepřebírá; uloží se úpravou nového uživatele.
                novy.Email = EditEmail?.Trim();
                // If this update throws, the catch leaves IsEditing true and _editingUserId null,
                // so saving again calls RegisterAsync once more.
                await _authService.UpdateUserAsync(novy);
                ShowToast("Uživatel vytvořen.");
            }

            // The form closes before the reload, so the new or changed row appears once loading
            // finishes.
            IsEditing = false;
            await LoadUsersAsync();
        }
        catch (Exception ex)
        {
            ShowToast($"Chyba: {ex.Message}");
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
    }

    [RelayCommand]
    private void OpenResetPassword()
    {
        if (SelectedUser is null)
        {
            ShowToast("Vyberte uživatele.");
            return;
        }

        // Clears any password typed into an earlier reset.
        NewPassword = string.Empty;
        IsResetPasswordVisible = true;
    }

    [RelayCommand]
    private async Task ConfirmResetPasswordAsync()
    {
        // A missing selection shows the same password-length message; the minimum is six
        // characters, as for new users.
        if (SelectedUser is null || string.IsNullOrWhiteSpace(NewPassword) || NewPassword.Length < 6)
        {
            ShowToast("Heslo musí mít alespoň 6 znaků.");
            return;
        }

        try
        {
            // SelectedUser is read at confirm time, so changing the selection while the panel is
            // open resets the newly selected user.
            await _authService.ResetPasswordAsync(SelectedUser.Id, NewPassword);
            IsResetPasswordVisible = false;
            ShowToast($"Heslo uživatele {SelectedUser.CeleJmeno} resetováno.");
        }
        catch (Exception ex)
        {
            // On failure the panel stays open so the password can be retried.
            ShowToast($"Chyba: {ex.Message}");
        }
    }

    [RelayCommand]
    private void CancelResetPassword()
    {
        IsResetPasswordVisible = false;
    }

    [RelayCommand]
    private async Task DeactivateUserAsync()
    {
        if (SelectedUser is null)
        {
            ShowToast("Vyberte uživatele.");
            return;
        }

        try
        {
            await _authService.DeactivateUserAsync(SelectedUser.Id);
            ShowToast($"Uživatel {SelectedUser.CeleJmeno} deaktivován.");
            // The list is reloaded so Users reflects the deactivated state the service now holds.
            await LoadUsersAsync();
        }
        catch (Exception ex)
        {
            ShowToast($"Chyba: {ex.Message}");
        }
    }
}
