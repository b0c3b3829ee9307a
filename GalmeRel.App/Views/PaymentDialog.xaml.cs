using System.Windows.Controls;

namespace GalmeRel.App.Views;

/// <summary>
/// Interakce pro PaymentDialog.xaml
/// </summary>
public partial class PaymentDialog : UserControl
{
    /// <summary>
    /// Code-behind only initializes the XAML.
    /// </summary>
    public PaymentDialog()
    {
        InitializeComponent();
    }
}
