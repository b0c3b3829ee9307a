using CommunityToolkit.Mvvm.ComponentModel;
using GalmeRel.Core.Enums;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class WarehouseViewModel : ViewModelBase
{
    [ObservableProperty]
    private ProduktTyp? _filterTyp;

    [ObservableProperty]
    private ProduktTyp _editTyp;
}
