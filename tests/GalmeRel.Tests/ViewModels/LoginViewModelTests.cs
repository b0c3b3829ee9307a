/*
 * Tests the login view model. The first user registers as SuperAdmin, and registration is blocked
 * for short passwords through CanExecute. Wrong passwords and unknown logins get one shared
 * message, and no second first user can be created. The demo mode tests cover a failed seed,
 * repeated seeding and leaving, each with a counted restart. Demo mode lives in static
 * UserDataPaths state and a file on disk, so the second test resets both in finally.
 */
using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;

namespace GalmeRel.Tests.ViewModels;

public class LoginViewModelTests
{
    [Fact]
    public async Task First_user_is_registered_as_super_admin_then_signs_in_and_a_wrong_password_is_refused()
    {
        using var app = new TestApp();
        var first = app.Get<LoginViewModel>();
        await first.InitializeAsync();
        Assert.True(first.IsFirstRun);

        first.NewJmeno = "Jana";
        first.NewLogin = "jana";
        first.NewPassword = "12345";
        // A five-character password disables the command; the eight-character one enables it.
        Assert.False(first.RegisterFirstUserCommand.CanExecute(null));
        first.NewPassword = "tajne123";
        Assert.True(first.RegisterFirstUserCommand.CanExecute(null));
        await first.RegisterFirstUserCommand.ExecuteAsync(null);
        Assert.Equal(UserRole.SuperAdmin, first.LoggedInUser!.Role);

        // A fresh instance sees that a user exists and no longer offers first-run registration.
        var login = app.Get<LoginViewModel>();
        await login.InitializeAsync();
        Assert.False(login.IsFirstRun);
        login.Login = "jana";
        login.Password = "spatne";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Null(login.LoggedInUser);
        Assert.Equal("Neplatné přihlašovací jméno nebo heslo.", login.ErrorMessage);
        // An unknown login gets the same answer, so it tells no one which logins exist.
        login.Login = "nikdo";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Neplatné přihlašovací jméno nebo heslo.", login.ErrorMessage);
        login.Login = "jana";

        login.Password = "tajne123";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal("jana", login.LoggedInUser!.Login);

        // A second "first user" is not created once someone exists.
        first.NewLogin = "jiny";
        // Calling the command again, with a different login, leaves the single user in place.
        await first.RegisterFirstUserCommand.ExecuteAsync(null);
        Assert.Single(await app.Get<IAuthService>().GetAllUsersAsync());

        await login.ShowForgotPasswordAsync();
        Assert.True(login.IsForgotPasswordVisible);
        // The forgotten-password text refers the user to an administrator.
        Assert.Contains("administrátora", login.ForgotPasswordMessage);
    }

    [Fact]
    public async Task Demo_is_seeded_once_marked_and_left_each_with_a_restart()
    {
        using var app = new TestApp();
        var restarts = 0;
        var vm = app.Get<LoginViewModel>();
        vm.RestartAppAction = () => restarts++;
        // SQLite writes its rollback journal beside the database as "<name>-journal". A directory
        // of that name stops the journal being created, which makes the demo seed fail part-way.
        var zurnal = UserDataPaths.DemoDb + "-journal";
        try
        {
            // A seed that fails half-way (SQLite cannot write its journal) leaves no demo file, no mode and no restart.
            Directory.CreateDirectory(zurnal);
            await vm.StartDemoCommand.ExecuteAsync(null);
            Directory.Delete(zurnal);
            Assert.False(UserDataPaths.IsDemoMode);
            Assert.False(File.Exists(UserDataPaths.DemoDb));
            Assert.NotNull(vm.ErrorMessage);
            Assert.Equal(0, restarts);

            // Two successful starts must leave one seed's worth of data, as the fixed counts
            // check, and each start restarts the app once, making 2.
            await vm.StartDemoCommand.ExecuteAsync(null);
            await vm.StartDemoCommand.ExecuteAsync(null);
            Assert.Equal(new DataKNahrazeni(9, 5, 10), await app.Get<IMigrationService>().SpocitejDataKNahrazeniAsync(UserDataPaths.DemoDb));
            Assert.Equal(2, restarts);
            Assert.True(UserDataPaths.IsDemoMode);

            // A new instance reads demo mode on InitializeAsync; leaving clears the flag and
            // restarts a third time.
            var next = app.Get<LoginViewModel>();
            next.RestartAppAction = () => restarts++;
            await next.InitializeAsync();
            Assert.True(next.IsDemoMode);
            next.LeaveDemoCommand.Execute(null);
            Assert.False(UserDataPaths.IsDemoMode);
            Assert.Equal(3, restarts);
        }
        finally
        {
            // Resets the static flag and removes the demo file so later tests don't start in demo
            // mode.
            UserDataPaths.IsDemoMode = false;
            File.Delete(UserDataPaths.DemoDb);
        }
    }
}
