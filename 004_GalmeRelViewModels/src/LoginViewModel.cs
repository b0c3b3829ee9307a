using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class LoginViewModel : ViewModelBase
{
    public Action? RestartAppAction { get; set; }
    public Action<string>? OpenUrlAction { get; set; }

    [ObservableProperty]
    private Uzivatel? _loggedInUser;

    [ObservableProperty]
    private bool _isFirstRun;

    [RelayCommand]
    private Task RegisterFirstUserAsync() => Task.CompletedTask;

    public Task ShowForgotPasswordAsync() => Task.CompletedTask;

    public void HideForgotPassword() { }
}
