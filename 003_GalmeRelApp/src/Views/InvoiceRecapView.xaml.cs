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
}
