using System.Windows.Controls;

namespace GalmeRel.App.Views;

/// <summary>
/// Interakční logika pro InvoiceSummaryView.xaml
/// </summary>
public partial class InvoiceSummaryView : UserControl
{
    /// <summary>
    /// Code-behind only initializes the XAML.
    /// </summary>
    public InvoiceSummaryView()
    {
        InitializeComponent();
    }

    /// <summary>Clearing the company combo sets VybranaFirma to null, i.e. all companies.</summary>
    private void VsechnyFirmy_Click(object sender, System.Windows.RoutedEventArgs e) =>
        FirmaCombo.SelectedItem = null;
}
