using System.Windows.Controls;
using GalmeRel.Core.Enums;
using GalmeRel.ViewModels;

namespace GalmeRel.App.Views;

public partial class WarehouseView : UserControl
{
    public WarehouseView()
    {
        InitializeComponent();
        // The type combos are not bound: they show the view model's filter and edited type when
        // the view is built (also on going back) and whenever a product card sets EditTyp.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is not WarehouseViewModel vm) return;
            Vybrat(TypFilterCombo, vm.FilterTyp);
            Vybrat(EditTypCombo, vm.EditTyp);
            vm.PropertyChanged += (_, a) =>
            {
                if (a.PropertyName == nameof(WarehouseViewModel.EditTyp)) Vybrat(EditTypCombo, vm.EditTyp);
            };
        };
    }

    /// <summary>Selects the item whose Tag is the given type (the untagged "all" item for null).</summary>
    private static void Vybrat(ComboBox combo, ProduktTyp? typ) =>
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, typ));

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

    /// <summary>Clearing the category combo sets FilterKategorie to null, i.e. all categories.</summary>
    private void VsechnyKategorie_Click(object sender, System.Windows.RoutedEventArgs e) =>
        KategorieFilterCombo.SelectedItem = null;
}
