namespace GalmeRel.Core.Services;

/// <summary>
/// Cesty k uživatelským datům aplikace. Drží je mimo program ve vlastní
/// složce v uživatelském profilu (%LOCALAPPDATA%\Zaucto), případně ve
/// složce zadané proměnnou prostředí ZAUCTO_DATA_DIR.
/// </summary>
public static class UserDataPaths
{
    /// <summary>
    /// Every path is resolved against Root, which is fixed once per process on first use of the
    /// class.
    /// </summary>
    public static string MainDb => Combine("GalmeRel.db");
    public static string DemoDb => Combine("GalmeRel_demo.db");
    public static string ProductionDb => Combine("GalmeRel_production.db");
    public static string DbModeMarker => Combine(".db_mode");

    /// <summary>
    /// Ukázková data zapnutá z přihlášení: DbModeMarker obsahuje "demo" a program při startu
    /// otevře DemoDb místo MainDb. Nečitelný marker znamená vlastní data; nastavení false marker smaže.
    /// </summary>
    public static bool IsDemoMode
    {
        get
        {
            try { return File.Exists(DbModeMarker) && File.ReadAllText(DbModeMarker).Trim() == "demo"; }
            catch { return false; }
        }
        set
        {
            if (value) File.WriteAllText(DbModeMarker, "demo");
            else File.Delete(DbModeMarker);
        }
    }
    public static string ThemeMarker => Combine(".theme");
    public static string AppLog => Combine("app.log");
    public static string ErrorLog => Combine("error.log");
    /// <summary>
    /// Licenční soubor. Vedle dat, ne vedle programu.
    /// </summary>
    public static string LicenseFile => Combine("License.lic");
    /// <summary>
    /// Each read creates the folder if it is missing. A failure is ignored, so the returned folder
    /// may not exist.
    /// </summary>
    public static string BackupsDir
    {
        get
        {
            var d = Combine("backups");
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }
    }

    /// <summary>
    /// Manuál (dokumentace.html) a šablona demo databáze ve složce programu.
    /// </summary>
    public static string BundledDocumentation => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dokumentace.html");
    public static string BundledDemoDbTemplate => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalmeRel_demo.db");

    /// <summary>
    /// Computed once in the static initializer. An exception here, e.g. an uncreatable
    /// ZAUCTO_DATA_DIR, surfaces as a TypeInitializationException on any member access.
    /// </summary>
    public static string Root { get; } = InitRoot();

    /// <summary>
    /// Dřívější verze programu ukládaly data vedle exe. Při startu se tyto
    /// soubory jednorázově zkopírují do datové složky, pokud tam ještě nejsou.
    /// </summary>
    public static void MigrateFromBaseDirectoryIfNeeded()
    {
        // Any failure stops the remaining copies but never stops startup.
        try
        {
            Directory.CreateDirectory(Root);
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            MigrateIfNeeded(Path.Combine(baseDir, "GalmeRel.db"), MainDb);
            MigrateIfNeeded(Path.Combine(baseDir, "GalmeRel_production.db"), ProductionDb);
            // The bundled demo template has the same file name, so it is also copied to DemoDb
            // when DemoDb is missing.
            MigrateIfNeeded(Path.Combine(baseDir, "GalmeRel_demo.db"), DemoDb);
            MigrateIfNeeded(Path.Combine(baseDir, ".db_mode"), DbModeMarker);
            MigrateIfNeeded(Path.Combine(baseDir, ".theme"), ThemeMarker);
        }
        catch { /* neodchytitelné – aplikace poběží, jen bez migrace */ }
    }
    private static void MigrateIfNeeded(string source, string destination)
    {
        if (!File.Exists(source))
            return;
        // Existing data in Root always wins; files are copied and never moved or overwritten.
        if (File.Exists(destination))
            return;
        try { File.Copy(source, destination, overwrite: false); }
        catch { }
    }

    /// <summary>
    /// Určí kořenovou složku dat (viz <see cref="Root"/>).
    /// </summary>
    private static string InitRoot()
    {
        // Proměnná prostředí umožní oddělit vývoj a testy od produkčních dat.
        var env = Environment.GetEnvironmentVariable("ZAUCTO_DATA_DIR");
        if (!string.IsNullOrWhiteSpace(env))
        {
            // Errors here are not caught, so an unusable explicit path fails instead of silently
            // falling back.
            Directory.CreateDirectory(env);
            return env;
        }

        // Výchozí cesta v LocalAppData.
        var cesta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zaucto");
        try { Directory.CreateDirectory(cesta); } catch { }

        // Pokud složku v LocalAppData nelze vytvořit, použije se dočasná
        // složka systému.
        if (!Directory.Exists(cesta))
        {
            // The fallback to the temp folder is not wrapped in try, so if that also fails,
            // initialization throws.
            cesta = Path.Combine(Path.GetTempPath(), "Zaucto");
            Directory.CreateDirectory(cesta);
        }
        return cesta;
    }

    /// <param name="jmeno">Jméno souboru, např. "GalmeRel.db".</param>
    private static string Combine(string jmeno) => Path.Combine(Root, jmeno);
}
