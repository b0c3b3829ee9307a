using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;

namespace GalmeRel.Tests.ViewModels;

public class LoginViewModelTests
{
    [Fact]
    public async Task First_user_is_registered_as_super_admin_then_signs_in_and_a_wrong_password_is_refused()
    {
        using var app = Vm.App();
        var first = app.Get<LoginViewModel>();
        await first.InitializeAsync();
        Assert.True(first.IsFirstRun);

        first.NewJmeno = "Jana";
        first.NewLogin = "jana";
        first.NewPassword = "12345";
        Assert.False(first.RegisterFirstUserCommand.CanExecute(null));
        first.NewPassword = "tajne123";
        Assert.True(first.RegisterFirstUserCommand.CanExecute(null));
        await first.RegisterFirstUserCommand.ExecuteAsync(null);
        Assert.Equal(UserRole.SuperAdmin, first.LoggedInUser!.Role);

        var login = app.Get<LoginViewModel>();
        await login.InitializeAsync();
        Assert.False(login.IsFirstRun);
        login.Login = "jana";
        login.Password = "spatne";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Null(login.LoggedInUser);
        Assert.Equal("Neplatné heslo. Zbývá 4 pokusů.", login.ErrorMessage);

        login.Password = "tajne123";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal("jana", login.LoggedInUser!.Login);

        // A second "first user" is not created once someone exists.
        first.NewLogin = "jiny";
        await first.RegisterFirstUserCommand.ExecuteAsync(null);
        Assert.Single(await app.Get<IAuthService>().GetAllUsersAsync());

        await login.ShowForgotPasswordAsync();
        Assert.True(login.IsForgotPasswordVisible);
        Assert.Contains("administrátora", login.ForgotPasswordMessage);
    }

    [Fact]
    public async Task Demo_is_seeded_once_marked_and_left_each_with_a_restart()
    {
        using var app = Vm.App();
        var calls = app.Get<Calls>();
        var vm = app.Get<LoginViewModel>();
        vm.RestartAppAction = () => calls.Add("restart");
        try
        {
            // A failed seed leaves no demo file, no mode and no restart.
            app.Get<FakeMigration>().SeedResult = 1;
            await vm.StartDemoCommand.ExecuteAsync(null);
            Assert.False(UserDataPaths.IsDemoMode);
            Assert.False(File.Exists(UserDataPaths.DemoDb));
            Assert.NotNull(vm.ErrorMessage);

            app.Get<FakeMigration>().SeedResult = 0;
            await vm.StartDemoCommand.ExecuteAsync(null);
            await vm.StartDemoCommand.ExecuteAsync(null);
            var seed = "seed " + UserDataPaths.DemoDb;
            Assert.Equal([seed, seed, "restart", "restart"], calls);
            Assert.True(UserDataPaths.IsDemoMode);

            var next = app.Get<LoginViewModel>();
            next.RestartAppAction = () => calls.Add("restart");
            await next.InitializeAsync();
            Assert.True(next.IsDemoMode);
            next.LeaveDemoCommand.Execute(null);
            Assert.False(UserDataPaths.IsDemoMode);
            Assert.Equal(5, calls.Count);
        }
        finally
        {
            UserDataPaths.IsDemoMode = false;
            File.Delete(UserDataPaths.DemoDb);
        }
    }
}
