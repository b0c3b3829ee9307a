/*
 * Code-behind that only loads the settings view's XAML, with no logic.
 */
using System.Windows.Controls;

namespace GalmeRel.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
