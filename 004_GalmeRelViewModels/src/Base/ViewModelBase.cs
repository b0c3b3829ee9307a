using CommunityToolkit.Mvvm.ComponentModel;

namespace GalmeRel.ViewModels.Base;

public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty] private string? _toastMessage;
    [ObservableProperty] private bool _isToastVisible;

    public virtual Task InitializeAsync() => Task.CompletedTask;
    
    /// <summary>
    /// Fire-and-forget: a newer toast started within 3 seconds is hidden when the earlier delay
    /// ends.
    /// </summary>
    protected async void ShowToast(string message)
    {
        ToastMessage = message;
        IsToastVisible = true;
        await Task.Delay(3000);
        IsToastVisible = false;
        ToastMessage = null;
    }
}
