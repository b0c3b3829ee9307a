using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    [ObservableProperty]
    private int _selectedTabIndex;

    public ObservableCollection<FakturaVydana> IssuedInvoices { get; } = new();
    public ObservableCollection<FakturaPrijata> ReceivedInvoices { get; } = new();

    [RelayCommand]
    private void NewIssuedInvoice() { }

    [RelayCommand]
    private void NewReceivedInvoice() { }
}
