using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class PaymentDialogViewModel : DialogViewModelBase
{
    public int InvoiceId { get; set; }
    public bool IsIssued { get; set; }
}
