/*
 * Shows an HTML help document in the view's browser control at most once per instance of this
 * control. A load is attempted on Loaded and on every DataContext change, because either can come
 * last. The first attempt that finds a view model with a path, the browser and a loaded control
 * queues the real load at Background priority. That load copies the file to a fixed temp file with
 * an IE=edge compatibility meta tag added, and any failure is reported through the view model's
 * LoadError.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using GalmeRel.ViewModels;

namespace GalmeRel.App.Views;

public partial class DocumentationView : UserControl
{
    private bool _loadedOnce;

    public DocumentationView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        DataContextChanged += (_, _) => TryLoadDocument();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        TryLoadDocument();
    }

    private void TryLoadDocument()
    {
        if (_loadedOnce) return;
        if (DataContext is not DocumentationViewModel vm) return;
        if (string.IsNullOrEmpty(vm.DocumentPath)) return;
        if (DocBrowser is null) return;
        if (!IsLoaded) return;

        // The flag is set before the load is queued, so another event that fires before the queued
        // load runs cannot queue it a second time.
        _loadedOnce = true;
        Dispatcher.BeginInvoke(new Action(() => LoadDocument(vm)),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void LoadDocument(DocumentationViewModel vm)
    {
        try
        {
            if (!File.Exists(vm.DocumentPath))
            {
                vm.LoadError = $"Soubor nenalezen: {vm.DocumentPath}";
                return;
            }

            // Read source HTML, inject X-UA-Compatible meta, write to temp file.
            var source = File.ReadAllText(vm.DocumentPath);
            if (!source.Contains("X-UA-Compatible", StringComparison.OrdinalIgnoreCase))
            {
                int headIdx = source.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                if (headIdx >= 0)
                {
                    source = source.Insert(headIdx + "<head>".Length,
                        "\n    <meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">");
                }
            }

            var tempPath = Path.Combine(Path.GetTempPath(), "galmerel_docs.html");
            File.WriteAllText(tempPath, source, Encoding.UTF8);

            vm.LoadError = null;
            DocBrowser.Navigate(new Uri(tempPath));
        }
        catch (Exception ex)
        {
            vm.LoadError = $"Chyba při načítání dokumentace: {ex.Message}";
        }
    }
}
