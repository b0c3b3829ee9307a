/*
 * When the banner is clicked, it is reported to the MainViewModel and its link is opened. The link
 * is the current ad's target URL, then the checkout URL, then the product page URL, whichever is
 * first non-blank.
 */
using System.Windows;
using System.Windows.Input;
using GalmeRel.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GalmeRel.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // App sets the DataContext and navigates to the dashboard.
        InitializeComponent();
    }

    private void Banner_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        // The report is started but not awaited, so the link opens without waiting for it.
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
            // UseShellExecute lets the shell open the URL with its registered handler. Any failure
            // is swallowed, so a click never throws.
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
    }
}
