using System.Windows.Controls;

namespace GalmeRel.App.Views;

public partial class BankImportView : UserControl
{
    /// <summary>
    /// Code-behind only builds the XAML; behaviour lives in the bound view model.
    /// </summary>
    public BankImportView() => InitializeComponent();

    /// <summary>A row's Potvrzeno changed: the view model recounts the summary.</summary>
    private void Potvrzeno_Click(object sender, System.Windows.RoutedEventArgs e)
        => (DataContext as ViewModels.BankImportViewModel)?.RecalculateSummary();
}
