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
    
    private int _toastCislo;

    /// <summary>
    /// Fire-and-forget: each toast stays 3 seconds; a newer toast is not hidden by an earlier
    /// one's delay.
    /// </summary>
    protected async void ShowToast(string message)
    {
        var cislo = ++_toastCislo;
        ToastMessage = message;
        IsToastVisible = true;
        await Task.Delay(3000);
        if (cislo != _toastCislo) return;
        IsToastVisible = false;
        ToastMessage = null;
    }
}
