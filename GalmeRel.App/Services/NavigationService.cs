/*
 * Holds the current view model and a back stack of at most 10 earlier ones, and raises
 * CurrentViewChanged whenever the current view changes. Navigation resolves the target from the DI
 * container and wires in application-level delegates for restart, database release, theming and
 * confirmations. It then applies any caller configuration, starts initialization and makes the
 * target current.
 */
using GalmeRel.Data;
using GalmeRel.ViewModels;
using GalmeRel.ViewModels.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GalmeRel.App.Services;

public class NavigationService : INavigationService
{
    private readonly IServiceProvider _serviceProvider;
    private ViewModelBase? _currentView;
    private readonly Stack<ViewModelBase> _history = new();

    public NavigationService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Dovnitr navigovaného ViewModelu propíše konkrétní akce aplikace
    /// (restart, uvolnění databáze — odpovědnost aplikační vrstvy), protože
    /// ViewModely je vůči "appce" deklarují jako delegáty (Composition Root —
    /// ViewModel neví nic o konkrétním Services namespace).
    /// </summary>
    private void ConfigureViewModel(ViewModelBase viewModel)
    {
        if (viewModel is SettingsViewModel settings)
        {
            settings.RestartAppAction = RestartujAplikaci;
            settings.ReleaseDatabaseAction = UvolniDatabazi;
            settings.ChangeThemeAction = theme => _serviceProvider.GetRequiredService<ThemeService>().ApplyTheme(theme);
            settings.ConfirmRestoreAction = msg => PotvrdVarovani(msg, "Obnova zálohy");
            settings.AfterRestoreRestartAction = RestartujAplikaci;
            // The backup list is loaded on every navigation to settings. The returned task is not
            // awaited, so navigation continues while loading runs.
            settings.LoadBackupsCommand.ExecuteAsync(null);
        }
        else if (viewModel is ImportViewModel import)
        {
            import.RestartAppAction = RestartujAplikaci;
            import.ReleaseDatabaseAction = UvolniDatabazi;
            import.ConfirmImportAction = msg => PotvrdVarovani(msg, "Import dat ze staré aplikace");
        }
    }

    private static void RestartujAplikaci()
    {
        // Starts a new process from the same executable and then exits. If the process path is
        // unknown, nothing happens.
        var exe = Environment.ProcessPath;
        if (exe != null)
        {
            System.Diagnostics.Process.Start(exe);
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Uvolni Singleton spojení s DB – EF vlastní DbConnection je jinak
    /// někdy otevřený, což drží .db3 zamknutý.
    /// </summary>
    private void UvolniDatabazi()
    {
        try
        {
            // The context is taken from a fresh scope, and any error while closing the connection
            // is ignored.
            using var scope = _serviceProvider.CreateScope();
            scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.CloseConnection();
        }
        catch { }
    }

    private static bool PotvrdVarovani(string zprava, string titulek)
    {
        // No is the default button, so pressing Enter declines the warning.
        return System.Windows.MessageBox.Show(
            zprava,
            titulek,
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
    }

    public ViewModelBase? CurrentView
    {
        get => _currentView;
        private set
        {
            _currentView = value;
            CurrentViewChanged?.Invoke();
        }
    }

    public bool CanGoBack => _history.Count > 0;

    public event Action? CurrentViewChanged;

    /// <summary>
    /// The current view is pushed onto history before the target is resolved. InitializeAsync is
    /// started without awaiting, so the view is shown while its initialization runs.
    /// </summary>
    public void NavigateTo<TViewModel>() where TViewModel : ViewModelBase
    {
        if (_currentView != null)
        {
            _history.Push(_currentView);
            TrimHistory();
        }

        var viewModel = _serviceProvider.GetRequiredService<TViewModel>();
        ConfigureViewModel(viewModel);
        viewModel.InitializeAsync();
        CurrentView = viewModel;
    }

    public void NavigateTo<TViewModel>(Action<TViewModel> configure) where TViewModel : ViewModelBase
    {
        if (_currentView != null)
        {
            _history.Push(_currentView);
            TrimHistory();
        }

        var viewModel = _serviceProvider.GetRequiredService<TViewModel>();
        ConfigureViewModel(viewModel);
        // The caller's configure runs after ConfigureViewModel, so it can override the injected
        // delegates. It also runs before InitializeAsync sees the view model.
        configure(viewModel);
        viewModel.InitializeAsync();
        CurrentView = viewModel;
    }

    /// <summary>
    /// Ořízne historii na posledních 10 záznamů aby se nerůstala paměť.
    /// </summary>
    private void TrimHistory()
    {
        // Stack.ToArray lists the newest item first, and pushing arr[9] down to arr[0] rebuilds
        // the stack with the newest on top. With 11 entries, the oldest, arr[10], is dropped.
        // Because entries are pushed one at a time, this runs at most once per navigation.
        while (_history.Count > 10)
        {
            var arr = _history.ToArray();
            _history.Clear();
            for (int i = 0; i < 10; i++)
                _history.Push(arr[9 - i]);
        }
    }

    public void GoBack()
    {
        if (_history.Count == 0)
        {
            return;
        }

        // The restored view model is reused as it is, with no reconfiguration or
        // re-initialization. The view being left is not saved anywhere.
        CurrentView = _history.Pop();
    }
}
