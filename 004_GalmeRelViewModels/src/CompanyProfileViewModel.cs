using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class CompanyProfileViewModel : ViewModelBase
{
    public Func<byte[]?>? BrowseImageAction { get; set; }
}
