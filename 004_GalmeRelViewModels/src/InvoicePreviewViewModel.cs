using CommunityToolkit.Mvvm.ComponentModel;
using GalmeRel.Core.Entities;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class InvoicePreviewViewModel : ViewModelBase
{
    [ObservableProperty]
    private string? _cisloFaktury;

    [ObservableProperty]
    private Adresar? _customer;
}
