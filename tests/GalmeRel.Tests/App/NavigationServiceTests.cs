/*
 * Walks the main window's navigation from the dashboard to the invoice editor, opened through a
 * dashboard command, and back. Each step checks the current view, the window title and whether
 * going back is possible.
 */
using GalmeRel.ViewModels;

namespace GalmeRel.Tests.App;

public class NavigationServiceTests
{
    [Fact]
    public void Dashboard_to_the_editor_and_back_sets_the_main_window_s_title_and_history()
    {
        using var app = new TestApp();
        var main = app.Get<MainViewModel>();

        main.NavigateToDashboardCommand.Execute(null);
        var dashboard = Assert.IsType<DashboardViewModel>(main.CurrentView);
        Assert.Equal(("Přehled dokladů", false), (main.CurrentViewTitle, main.CanGoBack));

        dashboard.NewIssuedInvoiceCommand.Execute(null);
        Assert.IsType<InvoiceEditorViewModel>(main.CurrentView);
        Assert.Equal(("Editor dokladu", true), (main.CurrentViewTitle, main.CanGoBack));

        main.GoBackCommand.Execute(null);
        // Going back restores the same dashboard instance rather than creating a new one.
        Assert.Same(dashboard, main.CurrentView);
        Assert.Equal(("Přehled dokladů", false), (main.CurrentViewTitle, main.CanGoBack));
    }
}
