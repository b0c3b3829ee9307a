using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class LicenseViewModel : ViewModelBase
{
    public Func<string?>? OpenFileAction { get; set; }
    public Action<string>? CopyToClipboardAction { get; set; }
}
