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
}
