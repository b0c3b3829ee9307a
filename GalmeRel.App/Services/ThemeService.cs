/*
 * Switches the application's colour dictionary between two themes and remembers the choice in a
 * marker file that LoadSavedTheme reads back.
 */
using System.IO;
using System.Windows;
using GalmeRel.Core.Services;

namespace GalmeRel.App.Services;

public class ThemeService
{
    public static string[] AvailableThemes { get; } = ["Klasický", "Axiora"];
    public string CurrentTheme { get; private set; } = "Klasický";

    private const string ColorsKeyDefault = "Styles/Colors.xaml";
    private const string ColorsKeyAxiora = "Styles/Colors.Axiora.xaml";

    public void ApplyTheme(string themeName)
    {
        SaveThemePreference(themeName);
        CurrentTheme = themeName;

        var app = Application.Current;
        if (app is null) return;

        // Any name other than Axiora, including an unknown one, loads the default colours.
        var key = themeName == "Axiora" ? ColorsKeyAxiora : ColorsKeyDefault;
        var newDict = new ResourceDictionary { Source = new Uri(key, UriKind.Relative) };

        var merged = app.Resources.MergedDictionaries;

        // Every merged dictionary whose source contains Colors is removed, iterating over a copied
        // list because the collection changes inside the loop. Inserting at index 0 lets later
        // merged dictionaries override its keys.
        foreach (var dict in merged.Where(d => (d.Source?.ToString() ?? "").Contains("Colors", StringComparison.OrdinalIgnoreCase)).ToList())
            merged.Remove(dict);

        merged.Insert(0, newDict);
    }

    public void LoadSavedTheme()
    {
        if (File.Exists(UserDataPaths.ThemeMarker))
        {
            var saved = File.ReadAllText(UserDataPaths.ThemeMarker).Trim();
            if (AvailableThemes.Contains(saved))
                ApplyTheme(saved);
        }
    }

    private static void SaveThemePreference(string themeName)
    {
        try
        {
            File.WriteAllText(UserDataPaths.ThemeMarker, themeName);
        }
        catch { }
    }
}
