/*
 * Finds the HTML documentation beside the application binaries and exposes its path, its existence
 * and any error text as bindable properties, which InitializeAsync sets synchronously.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalmeRel.ViewModels.Base;
using System;
using System.IO;
using System.Threading.Tasks;

namespace GalmeRel.ViewModels
{
    public partial class DocumentationViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _documentPath;

        [ObservableProperty]
        private bool _documentExists;

        [ObservableProperty]
        private string _loadError;

        public override Task InitializeAsync()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var path = Path.Combine(baseDir, "dokumentace.html");
            DocumentPath = path;
            DocumentExists = File.Exists(path);
            // Null when the file exists, so a message left by an earlier call is cleared when
            // initialization runs again.
            LoadError = DocumentExists ? null : $"Soubor dokumentace.html chybí v {baseDir}";
            return Task.CompletedTask;
        }
    }
}
