using System.Windows.Controls;
using GalmeRel.ViewModels;
using Microsoft.Win32;

namespace GalmeRel.App.Views;

public partial class EetSettingsView : UserControl
{
    public EetSettingsView()
    {
        InitializeComponent();
        // Hands the view model a file-picker callback, rebound whenever the DataContext changes to
        // a new settings view model.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is EetSettingsViewModel vm)
                vm.BrowseCertificateAction = VybratCertifikat;
        };
    }

    private static string? VybratCertifikat()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Certifikát EET (*.p12;*.pfx)|*.p12;*.pfx|Všechny soubory (*.*)|*.*",
            Title = "Vyberte pokladní certifikát z DIS+"
        };
        // Null means the user cancelled the dialog.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
