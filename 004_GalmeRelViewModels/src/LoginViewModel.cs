using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class LoginViewModel : ViewModelBase
{
}
