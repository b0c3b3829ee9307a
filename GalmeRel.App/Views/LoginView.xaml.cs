/*
 * Relays the login window's events to a LoginViewModel found in the DataContext. Closing shuts
 * down the application, the forgot-password links show or hide that flow, and the password boxes
 * push each edit into the model. Enter can confirm first-user registration. Every handler does
 * nothing when the DataContext is not a LoginViewModel.
 */
using System.Windows;
using System.Windows.Input;
using GalmeRel.ViewModels;

namespace GalmeRel.App.Views;

public partial class LoginView : Window
{
    public LoginView()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // This shuts down the whole application, not just this window, so closing the login screen
        // ends the program.
        Application.Current.Shutdown();
    }

    private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not LoginViewModel vm)
            return;

        await vm.ShowForgotPasswordAsync();
    }

    private void BackToLogin_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not LoginViewModel vm)
            return;

        vm.HideForgotPassword();
    }

    // PasswordBox.Password cannot be data-bound, so each edit is pushed to the view model.
    private void LoginPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.Password = LoginPasswordBox.Password;
    }

    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.NewPassword = NewPasswordBox.Password;
    }

    /// <summary>
    /// Outside first run, or when the command cannot execute, Enter does nothing here and is not
    /// marked handled.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Klávesa Enter potvrdí registraci prvního uživatele.
        if (e.Key == Key.Enter
            && DataContext is LoginViewModel vm
            && vm.IsFirstRun
            && vm.RegisterFirstUserCommand.CanExecute(null))
        {
            vm.RegisterFirstUserCommand.Execute(null);
        }
    }
}
