/*
 * Replaces an application's files with the contents of a downloaded zip once the running
 * application has exited, then starts the application again. Parameters come from the file named
 * after --argsfile: PID, zip path and application folder. Exit codes separate the failure stages:
 * 1 for unreadable or malformed parameters, 2 for a missing zip, 3 for failed extraction, and 0
 * otherwise.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace GalmeRel.Updater;

/// <summary>
/// Updater, který spouští aplikace (App.xaml.cs, UpdateDialog.LaunchUpdaterAction) z dočasné
/// složky: <c>GalmeRel.Updater.exe --argsfile &lt;cesta&gt;</c>. Soubor s parametry má tři řádky:
/// PID aplikace, cestu ke staženému zipu a složku aplikace.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var i = Array.IndexOf(args, "--argsfile");
        // A missing flag or value leaves the path empty, so reading it throws and the method
        // returns 1.
        var argsFile = i >= 0 && i + 1 < args.Length ? args[i + 1] : "";
        string[] radky;
        try
        {
            radky = File.ReadAllLines(argsFile);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Chyba: nelze přečíst soubor s parametry ({ex.Message}).");
            return 1;
        }
        // Lines after the third are ignored.
        if (radky.Length < 3 || !int.TryParse(radky[0], out var pid))
        {
            Console.Error.WriteLine("Chyba: soubor s parametry nemá očekávaný obsah (PID, zip, složka aplikace).");
            return 1;
        }
        var zipPath = radky[1];
        var appDir = radky[2];
        if (!File.Exists(zipPath))
        {
            Console.Error.WriteLine($"Chyba: balíček aktualizace nenalezen ({zipPath}).");
            return 2;
        }

        // Aplikace po spuštění updateru končí; dokud běží, drží své soubory.
        Console.WriteLine("Čekám na ukončení aplikace…");
        try
        {
            using var proces = Process.GetProcessById(pid);
            // Blocks without a time limit until the process exits.
            proces.WaitForExit();
        }
        catch (ArgumentException) { } // Proces už neběží.

        Console.WriteLine("Instaluji aktualizaci…");
        try
        {
            // Files with the same name are overwritten; files not in the zip stay.
            ZipFile.ExtractToDirectory(zipPath, appDir, overwriteFiles: true);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Chyba při instalaci aktualizace: {ex.Message}");
            return 3;
        }

        var exe = Path.Combine(appDir, "GalmeRel.App.exe");
        if (!File.Exists(exe))
        {
            Console.Error.WriteLine($"Aktualizace nainstalována, ale program nenalezen ({exe}). Spusťte jej ručně.");
            // Still returns 0 because the installation itself succeeded.
            return 0;
        }
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = appDir });
        Console.WriteLine("Aktualizace dokončena.");
        return 0;
    }
}
