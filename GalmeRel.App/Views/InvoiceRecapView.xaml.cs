using System.Windows.Controls;

namespace GalmeRel.App.Views;

/// <summary>
/// Stránka přehledu již vystavených dokladů.
/// </summary>
public partial class InvoiceRecapView : UserControl
{
    /// <summary>
    /// Code-behind only initializes the XAML.
    /// </summary>
    public InvoiceRecapView()
    {
        InitializeComponent();
    }

    /// <summary>Clearing the company combo sets VybranaFirma to null, i.e. all companies.</summary>
    private void VsechnyFirmy_Click(object sender, System.Windows.RoutedEventArgs e) =>
        FirmaCombo.SelectedItem = null;
}
