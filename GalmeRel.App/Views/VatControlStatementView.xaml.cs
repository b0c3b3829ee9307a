/*
 * Each time a VatControlStatementViewModel becomes the DataContext, this view gives it a save-file
 * dialog for the VAT control statement XML and then starts its initialization. Other DataContext
 * values are ignored.
 */
using System.Windows.Controls;

namespace GalmeRel.App.Views;

/// <summary>
/// Interakční logika pro VatControlStatementView.xaml
/// </summary>
public partial class VatControlStatementView : UserControl
{
    public VatControlStatementView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is ViewModels.VatControlStatementViewModel vm)
        {
            vm.SaveXmlFileAction = (defaultName) =>
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Uložit kontrolní hlášení DPH (XML)",
                    FileName = defaultName,
                    Filter = "XML soubor (*.xml)|*.xml|Všechny soubory|*.*",
                    DefaultExt = ".xml",
                    AddExtension = true,
                    OverwritePrompt = true
                };

                // Returns the path the user picked, or null when the dialog is cancelled, so the
                // model can skip saving.
                return dialog.ShowDialog() == true ? dialog.FileName : null;
            };

            // The task is discarded, so this handler does not wait for initialization.
            _ = vm.InitializeAsync();
        }
    }
}
