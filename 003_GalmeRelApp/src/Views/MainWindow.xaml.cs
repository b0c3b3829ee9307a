using System.Windows;
using System.Windows.Input;
using GalmeRel.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GalmeRel.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // The view model is resolved from the application's service provider, so App.Services must
        // be built before this window is constructed.
        DataContext = App.Services.GetRequiredService<MainViewModel>();

        // Pri startu spustime navigaci do dashboardu.
        ((MainViewModel)DataContext).NavigateToDashboardCommand.Execute(null);
    }

    /// <summary>
    /// The URL fallback order is the current ad's target, then the checkout URL, then the product
    /// page. If all three are blank, nothing opens.
    /// </summary>
    private async void Banner_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        vm.ReportBannerClickAsync();

        var url = vm.CurrentAd?.TargetUrl;
        if (string.IsNullOrWhiteSpace(url))
            url = vm.StripeCheckoutUrl;
        if (string.IsNullOrWhiteSpace(url))
            url = vm.ProductPageUrl;

        if (string.IsNullOrWhiteSpace(url))
            return;

        try
        {
            // UseShellExecute lets the system's default browser open the URL. Any launch error is
            // swallowed, so a failed open is silent.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            // ignorovat
        }

        await System.Threading.Tasks.Task.CompletedTask;
    }
}
