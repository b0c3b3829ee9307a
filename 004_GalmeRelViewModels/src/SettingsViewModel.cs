using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    public Action? RestartAppAction { get; set; }
    public Action<string>? ChangeThemeAction { get; set; }
    public Action? NavigateToUsersAction { get; set; }
}
