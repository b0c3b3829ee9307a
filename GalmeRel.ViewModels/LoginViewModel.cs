using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// Přihlášení před otevřením hlavního okna. Při prvním spuštění (žádný uživatel) se zakládá
/// první uživatel jako SuperAdmin. Odtud se také zapínají a vypínají ukázková data (demo):
/// DemoDb se naplní, režim se zapíše do DbModeMarker a program se restartuje.
/// </summary>
public partial class LoginViewModel : ViewModelBase
{
    /// <summary>Stránka programu (jako MainViewModel.ProductPageUrl), kde je kontakt na podporu.</summary>
    private const string PodporaUrl = "https://vendor.example/new/aplikace/galmerel";

    private readonly IAuthService _authService;
    private readonly IMigrationService _migrationService;

    public Action? RestartAppAction { get; set; }
    public Action<string>? OpenUrlAction { get; set; }

    /// <summary>Non-null after a successful sign-in or first-user registration; App then opens the main window.</summary>
    [ObservableProperty]
    private Uzivatel? _loggedInUser;

    [ObservableProperty]
    private bool _isFirstRun;

    [ObservableProperty] private string _login = string.Empty;
    [ObservableProperty] private string _password = string.Empty;

    // První uživatel (SuperAdmin)
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RegisterFirstUserCommand))]
    private string _newJmeno = string.Empty;
    [ObservableProperty] private string _newPrijmeni = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RegisterFirstUserCommand))]
    private string _newLogin = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RegisterFirstUserCommand))]
    private string _newPassword = string.Empty;

    [ObservableProperty] private bool _isForgotPasswordVisible;
    [ObservableProperty] private string? _forgotPasswordMessage;

    /// <summary>Program běží nad ukázkovými daty (přihlášení demo / demo1234).</summary>
    [ObservableProperty] private bool _isDemoMode;

    public LoginViewModel(IAuthService authService, IMigrationService migrationService)
    {
        _authService = authService;
        _migrationService = migrationService;
    }

    public override async Task InitializeAsync()
    {
        IsDemoMode = UserDataPaths.IsDemoMode;
        try
        {
            IsFirstRun = !await _authService.HasAnyUserAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při načítání uživatelů: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        if (string.IsNullOrWhiteSpace(Login) || string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Zadejte přihlašovací jméno a heslo.";
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            var (user, error) = await _authService.LoginAsync(Login.Trim(), Password);
            // The service's message (wrong password, attempts left, lock) is shown as it is.
            if (user is null)
            {
                ErrorMessage = error;
                return;
            }
            LoggedInUser = user;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při přihlášení: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The form is complete with a name, a login and a password of at least 6 characters (the
    /// rule of user management).
    /// </summary>
    private bool CanRegisterFirstUser() =>
        !string.IsNullOrWhiteSpace(NewJmeno) && !string.IsNullOrWhiteSpace(NewLogin) && NewPassword.Length >= 6;

    [RelayCommand(CanExecute = nameof(CanRegisterFirstUser))]
    private async Task RegisterFirstUserAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // Only the very first user is created here; once anyone exists, sign-in is the way in.
            if (await _authService.HasAnyUserAsync())
            {
                IsFirstRun = false;
                ErrorMessage = "Uživatel už existuje. Přihlaste se.";
                return;
            }

            var user = await _authService.RegisterAsync(
                NewJmeno.Trim(), NewPrijmeni.Trim(), NewLogin.Trim(), NewPassword, UserRole.SuperAdmin);
            IsFirstRun = false;
            LoggedInUser = user;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Uživatele se nepodařilo založit: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Zapomenuté heslo: program heslo neposílá, nové nastaví administrátor ve Správě uživatelů.
    /// </summary>
    public async Task ShowForgotPasswordAsync()
    {
        bool maSpravce;
        try { maSpravce = await _authService.HasSuperAdminAsync(); }
        catch { maSpravce = false; }

        ForgotPasswordMessage = maSpravce
            ? "Požádejte administrátora programu, aby vám v Nastavení → Správa uživatelů nastavil nové heslo (Resetovat heslo)."
            : "V programu není aktivní administrátor, který by heslo obnovil. Kontaktujte podporu.";
        IsForgotPasswordVisible = true;
    }

    public void HideForgotPassword()
    {
        IsForgotPasswordVisible = false;
    }

    [RelayCommand]
    private void OpenSupport() => OpenUrlAction?.Invoke(PodporaUrl);

    /// <summary>
    /// Zapne ukázková data. DemoDb se naplní jen tehdy, když ještě neexistuje (mohla ji přinést
    /// šablona z instalace); pak se zapíše režim a program se restartuje do DemoDb.
    /// </summary>
    [RelayCommand]
    private async Task StartDemoAsync()
    {
        var demoDb = UserDataPaths.DemoDb;
        var novaDb = !File.Exists(demoDb);
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // RunDemoSeed runs synchronously, so it is moved off the UI thread.
            if (novaDb && await Task.Run(() => _migrationService.RunDemoSeed(demoDb)) != 0)
                throw new InvalidOperationException("naplnění databáze selhalo.");
            UserDataPaths.IsDemoMode = true;
        }
        catch (Exception ex)
        {
            // A half-seeded file would be reused next time, so it is removed.
            if (novaDb)
                try { File.Delete(demoDb); } catch { }
            ErrorMessage = $"Ukázková data se nepodařilo připravit: {ex.Message}";
            return;
        }
        finally
        {
            IsLoading = false;
        }

        RestartAppAction?.Invoke();
    }

    /// <summary>Zpět na vlastní data: režim se smaže a program se restartuje do hlavní databáze.</summary>
    [RelayCommand]
    private void LeaveDemo()
    {
        try
        {
            UserDataPaths.IsDemoMode = false;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Režim ukázkových dat se nepodařilo vypnout: {ex.Message}";
            return;
        }

        RestartAppAction?.Invoke();
    }
}
