using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels
{
    public partial class ImportViewModel : ViewModelBase
    {
        private readonly INavigationService _navigation;
        private readonly IMigrationService _migrationService;
        /// <summary>
        /// This is optional in the constructor, but when it is missing, imports over existing data
        /// are refused.
        /// </summary>
        private readonly IBackupService? _backupService;

        [ObservableProperty]
        private string? _selectedFilePath;

        [ObservableProperty]
        private string _importLog = string.Empty;

        [ObservableProperty]
        private bool _isImporting;

        [ObservableProperty]
        private bool _importCompleted;

        [ObservableProperty]
        private string _sdfPassword = "<SDF_PASSWORD>"; // default password

        public ImportViewModel(INavigationService navigation, IMigrationService migrationService, IBackupService? backupService = null)
        {
            _navigation = navigation;
            _migrationService = migrationService;
            _backupService = backupService;
        }

        /// <summary>
        /// Dotaz na potvrzení importu, když by nahradil existující data. Installer (WPF `App`) dodá
        /// modální dialog; vrací true = importovat. Bez něj se — bezpečně — neimportuje.
        /// </summary>
        public Func<string, bool>? ConfirmImportAction { get; set; }

        /// <summary>Volaný PŘED importem: uvolní otevřené DB pooly (aplikace).</summary>
        public Action? ReleaseDatabaseAction { get; set; }

        /// <summary>Volaný PO úspěšném importu: restartuje celou aplikaci.</summary>
        public Action? RestartAppAction { get; set; }

        /// <summary>Called from code-behind when user picks a file.</summary>
        public void SetSelectedFile(string path)
        {
            SelectedFilePath = path;
            // Picking a new file clears the previous run's log and completion flag.
            ImportLog = "";
            ImportCompleted = false;
        }

        [RelayCommand]
        private async Task StartImportAsync()
        {
            if (string.IsNullOrEmpty(SelectedFilePath))
            {
                ShowToast("Nejprve vyberte SDF soubor.");
                return;
            }
            if (!System.IO.File.Exists(SelectedFilePath))
            {
                ShowToast("Vybraný soubor neexistuje.");
                return;
            }

            // Every exit after this point, including the early return when confirmation or backup
            // fails, passes through the finally block, so IsImporting is always cleared.
            try
            {
                IsImporting = true;
                ImportLog = "Zahajuji import...\n";
                ImportCompleted = false;

                // Migrace importuje do uživatelské DB (aktivní profil).
                var dbPath = Core.Services.UserDataPaths.MainDb;
                ImportLog += $"Cíl: {dbPath}\n";

                // Pojistka: import NAHRADÍ celý obsah DB. Když je aktuální DB neprázdná, ukáž rozsah,
                // po potvrzení založ zálohu (při selhání zálohy se nesmaže nic) a teprve pak importuj.
                if (!await PotvrditAZalohovatAsync(dbPath))
                    return;

                ImportLog += $"Spouštím import z: {SelectedFilePath}\n";

                // Uvolnit otevřené DB pooly — jinak .NET nepřepíše zamčenou DB.
                try { ReleaseDatabaseAction?.Invoke(); ImportLog += "DB pooly aplikace uvolněny.\n"; }
                catch (Exception rex) { ImportLog += $"(warn) ReleaseDatabaseAction: {rex.Message}\n"; }

                // Capture console output from migration service (service posílá přes Console.WriteLine)
                var orig = Console.Out;
                // Error output goes into the same writer as standard output, so both appear in the
                // log in the order they were written.
                var origErr = Console.Error;
                var sw = new System.IO.StringWriter();
                Console.SetOut(sw);
                Console.SetError(sw);
                int exitCode;
                try
                {
                    exitCode = await _migrationService.RunSdfImportAsync(SelectedFilePath, dbPath, SdfPassword);
                }
                finally
                {
                    Console.SetOut(orig);
                    Console.SetError(origErr);
                    // Also when the import throws, so the messages that explain the failure stay in the log.
                    ImportLog += sw.ToString();
                }
                // Pools are released a second time after the import. Failures are ignored because
                // the outcome is already fixed by exitCode.
                try { ReleaseDatabaseAction?.Invoke(); } catch { }

                // Only exit code 0 counts as success. Any other value leaves ImportCompleted false
                // and skips the restart.
                if (exitCode == 0)
                {
                    ImportLog += "\n✓ Import dokončen úspěšně!";
                    ImportCompleted = true;
                    ShowToast($"Import dat dokončen. Aplikace se restartuje.");
                    // Nová data se projeví až po načtení nové DB → restartuj celou aplikaci.
                    ImportLog += "\nAplikace se restartuje, aby načetla nová data.";
                    // This keeps the toast and log visible for 1.5 s before RestartAppAction runs.
                    await Task.Delay(1500);
                    if (RestartAppAction != null) RestartAppAction();
                    else _navigation.NavigateTo<DashboardViewModel>();
                }
                else
                {
                    ImportLog += $"\n✗ Import selhal (kód {exitCode}).";
                    ShowToast("Import selhal. Viz log.");
                }
            }
            catch (Exception ex)
            {
                ImportLog += $"\nCHYBA: {ex.Message}\n{ex.StackTrace}";
                ShowToast($"Chyba importu: {ex.Message}");
            }
            finally
            {
                IsImporting = false;
            }
        }

        // true = importovat. Když aktuální DB nemá žádná data, vrací true hned.
        private async Task<bool> PotvrditAZalohovatAsync(string dbPath)
        {
            // An empty database skips both the question and the backup.
            var info = await _migrationService.SpocitejDataKNahrazeniAsync(dbPath);
            if (info.JePrazdna)
                return true;

            var zpravaOtazka =
                "Import NAHRADÍ všechna data v aplikaci:\n\n" +
                $"  • {info.FakturyVydane} vydaných faktur\n" +
                $"  • {info.FakturyPrijate} přijatých faktur\n" +
                $"  • {info.Adresy} adres odběratelů a dodavatelů\n" +
                "  • platby, položky, profily firem a nastavení\n\n" +
                $"Celkem se smaže {info.Doklady} dokladů a nahradí je data ze staré aplikace.\n" +
                "Před importem se vytvoří záloha (Nastavení → Zálohy, „před importem“), " +
                "ze které jde současný stav obnovit.\n\n" +
                "Pokračovat?";

            if (ConfirmImportAction == null || !ConfirmImportAction(zpravaOtazka))
            {
                ImportLog += "Import zrušen — data zůstala beze změny.\n";
                return false;
            }

            // Confirmation alone is not enough. Without a backup service the import never starts.
            if (_backupService == null)
            {
                ImportLog += "Zálohování není k dispozici — import se bez zálohy nespustí.\n";
                ShowToast("Import zrušen: nelze vytvořit zálohu.");
                return false;
            }

            try
            {
                ImportLog += "Vytvářím zálohu současných dat...\n";
                var cil = await _backupService.CreateBackupAsync("pre-import");
                ImportLog += $"Záloha: {cil}\n";
                return true;
            }
            catch (Exception ex)
            {
                ImportLog += $"Záloha selhala: {ex.Message}\nImport se bez zálohy nespustí — data zůstala beze změny.\n";
                ShowToast("Import zrušen: záloha selhala.");
                return false;
            }
        }

    }
}
