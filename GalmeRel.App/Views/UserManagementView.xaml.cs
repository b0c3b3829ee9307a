using System.Windows.Controls;

namespace GalmeRel.App.Views;

/// <summary>
/// Interakce pro UserManagementView.xaml
/// </summary>
public partial class UserManagementView : UserControl
{
    /// <summary>
    /// Code-behind only initializes the XAML.
    /// </summary>
    public UserManagementView()
    {
        InitializeComponent();
        // PasswordBox.Password cannot be data-bound: the view model's clearing of a password
        // (new user, new reset) is mirrored into its box.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is ViewModels.UserManagementViewModel vm)
                vm.PropertyChanged += (_, a) =>
                {
                    if (a.PropertyName == nameof(vm.EditPassword) && vm.EditPassword.Length == 0) EditPasswordBox.Clear();
                    if (a.PropertyName == nameof(vm.NewPassword) && vm.NewPassword.Length == 0) NewPasswordBox.Clear();
                };
        };
    }

    private void EditPasswordBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is ViewModels.UserManagementViewModel vm)
            vm.EditPassword = EditPasswordBox.Password;
    }

    private void NewPasswordBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is ViewModels.UserManagementViewModel vm)
            vm.NewPassword = NewPasswordBox.Password;
    }
}
