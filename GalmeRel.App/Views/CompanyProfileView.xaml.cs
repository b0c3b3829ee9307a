/*
 * Code-behind whose only work is building this control from its XAML markup.
 */
using System.Windows.Controls;

namespace GalmeRel.App.Views;

public partial class CompanyProfileView : UserControl
{
    public CompanyProfileView() => InitializeComponent();
}
