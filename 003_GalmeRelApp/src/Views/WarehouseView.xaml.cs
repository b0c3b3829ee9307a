using System.Windows.Controls;
using GalmeRel.Core.Enums;
using GalmeRel.ViewModels;

namespace GalmeRel.App.Views;

public partial class WarehouseView : UserControl
{
    public WarehouseView()
    {
        InitializeComponent();
    }

    private void TypFilterCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not WarehouseViewModel vm) return;
        if (sender is ComboBox combo &&
            combo.SelectedItem is ComboBoxItem item)
        {
            // A tag that is not a ProduktTyp, such as an "all" item, leaves the filter null and
            // clears it.
            vm.FilterTyp = item.Tag as ProduktTyp?;
        }
    }

    private void EditTypCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not WarehouseViewModel vm) return;
        if (sender is ComboBox combo &&
            combo.SelectedItem is ComboBoxItem item)
        {
            // Without a ProduktTyp tag the previous EditTyp is kept, so the edited value is never
            // set to null.
            if (item.Tag is ProduktTyp typ)
                vm.EditTyp = typ;
        }
    }
}
