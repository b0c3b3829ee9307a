/*
 * Contract for switching the displayed view model, optionally configuring it first, with back
 * navigation and a change event.
 */
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public interface INavigationService
{
    ViewModelBase? CurrentView { get; }
    bool CanGoBack { get; }
    void NavigateTo<TViewModel>() where TViewModel : ViewModelBase;
    void NavigateTo<TViewModel>(Action<TViewModel> configure) where TViewModel : ViewModelBase;
    void GoBack();

    event Action? CurrentViewChanged;
}
