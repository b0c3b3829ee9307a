using CommunityToolkit.Mvvm.ComponentModel;

namespace GalmeRel.ViewModels;

public partial class InvoiceLineItemViewModel : ObservableObject
{
}
