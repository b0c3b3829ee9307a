using System.Windows.Controls;

namespace GalmeRel.App.Views;

public partial class InvoiceEditorView : UserControl
{
    public InvoiceEditorView() => InitializeComponent();
}
