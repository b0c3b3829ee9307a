/*
 * Gives dialogs a nullable DialogResult, null until the generated Confirm or Cancel command sets
 * it true or false; overrides can change that.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalmeRel.ViewModels.Base;

public abstract partial class DialogViewModelBase : ViewModelBase
{
    [ObservableProperty] private bool? _dialogResult;

    [RelayCommand]
    protected virtual void Confirm() => DialogResult = true;

    [RelayCommand]
    protected virtual void Cancel() => DialogResult = false;
}
