using System.Windows.Controls;
using GalmeRel.Core.Entities;
using GalmeRel.ViewModels;

namespace GalmeRel.App.Views;

public partial class InvoiceEditorView : UserControl
{
    public InvoiceEditorView() => InitializeComponent();

    /// <summary>
    /// A contact picked from the search results becomes the invoice's customer. The list is not
    /// bound to Zakaznik, so clearing it on a new search keeps the chosen customer.
    /// </summary>
    private void Customers_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is InvoiceEditorViewModel vm && sender is ListBox { SelectedItem: Adresar zakaznik })
            vm.Zakaznik = zakaznik;
    }
}
