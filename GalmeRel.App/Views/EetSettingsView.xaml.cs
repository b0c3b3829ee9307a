/*
 * Whenever a settings view model becomes the DataContext, this code hands it a certificate file
 * picker and keeps its password in step with the password box.
 */
using System.Windows.Controls;
using GalmeRel.ViewModels;
using Microsoft.Win32;

namespace GalmeRel.App.Views;

public partial class EetSettingsView : UserControl
{
    public EetSettingsView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is EetSettingsViewModel vm)
            {
                vm.BrowseCertificateAction = VybratCertifikat;
                // PasswordBox.Password cannot be data-bound: the view model's clearing of Heslo
                // (after saving, on a company change) is mirrored into the box.
                vm.PropertyChanged += (_, a) =>
                {
                    // Only an emptied Heslo is mirrored back; non-empty values are never written
                    // into the box.
                    if (a.PropertyName == nameof(vm.Heslo) && vm.Heslo.Length == 0) HesloBox.Clear();
                };
            }
        };
    }

    private void HesloBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is EetSettingsViewModel vm)
            vm.Heslo = HesloBox.Password;
    }

    private static string? VybratCertifikat()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Certifikát EET (*.p12;*.pfx)|*.p12;*.pfx|Všechny soubory (*.*)|*.*",
            Title = "Vyberte pokladní certifikát z DIS+"
        };
        // Returns null when the dialog is cancelled, so the caller can tell that no file was
        // chosen.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
