using System.Windows.Controls;

namespace GalmeRel.App.Views;

/// <summary>
/// Interakce pro PaymentOverviewView.xaml
/// </summary>
public partial class PaymentOverviewView : UserControl
{
    /// <summary>
    /// Code-behind only initializes the XAML.
    /// </summary>
    public PaymentOverviewView()
    {
        InitializeComponent();
    }
}
