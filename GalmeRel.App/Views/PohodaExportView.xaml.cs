/*
 * Whenever a PohodaExportViewModel becomes the DataContext, this view gives it a save-file dialog
 * for its XML export and then starts its initialization. Other DataContext values are ignored.
 */
using System.Windows.Controls;

namespace GalmeRel.App.Views;

/// <summary>
/// Interakční logika pro PohodaExportView.xaml
/// </summary>
public partial class PohodaExportView : UserControl
{
    public PohodaExportView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is ViewModels.PohodaExportViewModel vm)
        {
            vm.SaveXmlFileAction = (defaultName) =>
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Uložit Pohoda XML export",
                    FileName = defaultName,
                    Filter = "XML soubor (*.xml)|*.xml",
                    DefaultExt = ".xml",
                    AddExtension = true,
                    OverwritePrompt = true
                };

                // The model passes the suggested file name and gets back the chosen path, or null
                // when the dialog is cancelled.
                return dialog.ShowDialog() == true ? dialog.FileName : null;
            };

            // The returned task is discarded, so this handler does not wait for initialization to
            // finish.
            _ = vm.InitializeAsync();
        }
    }
}
