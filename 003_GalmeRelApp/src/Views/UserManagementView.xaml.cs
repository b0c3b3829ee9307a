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
    }
}
