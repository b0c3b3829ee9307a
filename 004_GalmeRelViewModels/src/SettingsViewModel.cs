using CommunityToolkit.Mvvm.Input;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    public Action? RestartAppAction { get; set; }
    public Action? ReleaseDatabaseAction { get; set; }
    public Action<string>? ChangeThemeAction { get; set; }
    public Func<string, bool>? ConfirmRestoreAction { get; set; }
    public Action? AfterRestoreRestartAction { get; set; }
    public Action? NavigateToUsersAction { get; set; }

    [RelayCommand]
    private Task LoadBackupsAsync() => Task.CompletedTask;
}
