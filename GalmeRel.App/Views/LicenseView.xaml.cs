/*
 * Code-behind that only loads the license view's XAML, with no logic.
 */
using System.Windows.Controls;

namespace GalmeRel.App.Views
{
    public partial class LicenseView : UserControl
    {
        public LicenseView()
        {
            InitializeComponent();
        }
    }
}
