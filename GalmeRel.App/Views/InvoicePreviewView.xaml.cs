using GalmeRel.App.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;

namespace GalmeRel.App.Views;

/// <summary>
/// Interakce pro InvoicePreviewView.xaml
/// </summary>
public partial class InvoicePreviewView : UserControl
{
    public InvoicePreviewView()
    {
        InitializeComponent();
    }

    // =========================
    // TISK
    // =========================
    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        var printDialog = new PrintDialog();

        bool? result = printDialog.ShowDialog();

        if (result != true)
            return;

        // Printing starts only after the dialog is confirmed, so the printable area comes from the
        // printer the user chose.
        try
        {
            // Pro náhled/PDF i tisk používáme zachycený doklad A4 a konkrétní jméno souboru.
            DocumentPaginator paginator = ZachytDoklad().VytvorPaginator(
                new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight));

            // The job name matches the suggested PDF file name, so spooled jobs and saved files
            // share one name.
            printDialog.PrintDocument(paginator, BuildDocumentName());
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Chyba při tisku: " + ex.Message,
                "Chyba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    // =========================
    // ULOŽENÍ PDF
    // =========================
    private void SavePdfButton_Click(object sender, RoutedEventArgs e)
    {
        // The suggested name is built before the dialog opens, so it reflects the invoice
        // currently shown.
        string suggestedFileName = BuildDocumentName();

        var dialog = new SaveFileDialog
        {
            Filter = "PDF soubor (*.pdf)|*.pdf",
            FileName = suggestedFileName,
            DefaultExt = ".pdf",
            Title = "Uložit doklad jako PDF",
            AddExtension = true,
            OverwritePrompt = true
        };

        bool? result = dialog.ShowDialog();
        if (result != true)
            return;

        var filePath = dialog.FileName;

        // The extension is appended if the user typed a name without it, so the size check below
        // looks at the same path that was written.
        if (!filePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            filePath += ".pdf";

        try
        {
            // A file that exists but is under 500 bytes counts as a failed export, even when no
            // exception was thrown.
            UlozPdf(filePath);

            // Pojistka: ověř, že soubor vznikl a má rozumnou velikost.
            if (!System.IO.File.Exists(filePath)
                || new System.IO.FileInfo(filePath).Length < 500)
            {
                MessageBox.Show(
                    "PDF se nepodařilo vygenerovat. Zkuste to prosím znovu.",
                    "Chyba ukládání PDF",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            // Zobraz skutečnou příčinu chyby.
            var errorText =
                $"Chyba při ukládání PDF: {ex.Message}\n\n" +
                $"Detail: {ex.GetType().Name}\n" +
                $"{ex.StackTrace?.Split('\n').FirstOrDefault()}";

            MessageBox.Show(
                errorText,
                "Chyba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Print and PDF both capture the page through ZachytDoklad, so the two outputs show the same
    /// layout.
    /// </summary>
    public void UlozPdf(string cesta)
    {
        // Zachytí doklad A4 a uloží PDF dokument s dohodnutým jménem.
        TiskovyDokladPdf.Uloz(ZachytDoklad(), cesta, BuildDocumentName());
    }

    // =========================
    // ZACHYTÁVÁNÍ DOKLADU
    // =========================
    private TiskovyDoklad ZachytDoklad()
    {
        // The title falls back to "Doklad" when the invoice number is null or whitespace.
        return TiskovyDoklad.Zachyt(
            this.InvoicePage,
            this.PageContent,
            this.ItemsTableHeader,
            this.ItemsSection,
            this.ItemsRows,
            string.IsNullOrWhiteSpace(CisloDokladu) ? "Doklad" : $"Doklad č. {CisloDokladu}");
    }

    /// <summary>
    /// This is null when the DataContext is not the preview view model or the invoice number is
    /// missing.
    /// </summary>
    private string? CisloDokladu =>
        (this.DataContext as ViewModels.InvoicePreviewViewModel)?.CisloFaktury?.Trim();

    /// <summary>
    /// Vytvoří "bezpečné" jméno souboru z čísla dokladu a názvu zákazníka.
    /// Např. cislo = "20260024", nazev = "Výroba s.r.o. - pobočka Sever"
    ///   =>  "20260024-vyroba-s-r-o-pobocka-sever"
    /// </summary>
    private string BuildDocumentName()
    {
        // Without the preview view model, the name is always "doklad".
        var vm = this.DataContext as ViewModels.InvoicePreviewViewModel;
        if (vm == null)
            return "doklad";

        var parts = new List<string>();

        var cislo = vm.CisloFaktury?.Trim();
        if (!string.IsNullOrEmpty(cislo))
            parts.Add(Sanitize(cislo));

        var nazev = vm.Customer?.Nazev?.Trim();
        if (!string.IsNullOrEmpty(nazev))
            parts.Add(Sanitize(nazev));

        // Both parts can be missing or sanitize to nothing, for example a name made only of
        // symbols. Empty parts are dropped, and the fallback keeps the file name from being empty.
        parts.RemoveAll(string.IsNullOrEmpty);
        if (parts.Count == 0)
            return "doklad";

        // Example: "20260024" and "ACME, a.s." give "20260024-acme-a-s".
        var result = string.Join("-", parts);

        // Pojistka na délku – Windows má limit 260 znaků pro celou cestu,
        // takže název souboru udržíme do ~80 znaků.
        if (result.Length > 80)
            result = result.Substring(0, 80).TrimEnd('-');

        // Cutting at 80 characters can split a word. Trailing dashes are trimmed, so the name
        // never ends with "-".
        return result;
    }

    /// <summary>
    /// Odstraní z textu diakritiku, mezery a znaky nepřípustné v názvu souboru
    /// (Windows i macOS). Výsledkem je jméno vhodné pro e-mailovou přílohu nebo export.
    /// </summary>
    private static string Sanitize(string input)
    {
        // 1. Rozkládáme znaky s diakritikou na základní písmena + značky (NFD).
        //    Př:  "Výroba" -> "Vyroba" + čárka
        var normalized = input.Normalize(System.Text.NormalizationForm.FormD);

        // 2. Vezmeme jen základní písmena a číslice (odstraníme značky diakritiky
        //    tím, že je prostě neopíšeme).
        var sb = new System.Text.StringBuilder();
        // Non-spacing marks are the combining accents split off by FormD. Dropping them turns "č"
        // into "c".
        foreach (var c in normalized)
        {
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (category != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        // Recomposing to FormC is done before lowercasing and replacing characters.
        var withoutDiacritics = sb.ToString().Normalize(System.Text.NormalizationForm.FormC);

        // 3. Mezery, tečky, čárky, lomítka atd. nahradíme pomlčkou.
        var lowered = withoutDiacritics.ToLowerInvariant();
        lowered = lowered
            .Replace(' ', '-')
            .Replace('_', '-')
            .Replace('/', '-')
            .Replace('\\', '-')
            .Replace('.', '-')
            .Replace(',', '-')
            .Replace(';', '-')
            .Replace(':', '-');

        // 4. Odstraníme všechny nepovolené znaky v názvu souboru pro Windows.
        foreach (var bad in System.IO.Path.GetInvalidFileNameChars())
            lowered = lowered.Replace(bad.ToString(), "");

        // 5. Odstraníme i vše, co není v rozsahu a-z, 0-9 nebo pomlčka
        //    (jen bezpečné ASCII znaky, které tiskárny / PDF readery zvládnou).
        sb.Clear();
        // This ASCII whitelist also removes everything the invalid-character pass removed. Letters
        // with no decomposition, such as "ł", are dropped entirely.
        foreach (var c in lowered)
        {
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')
                sb.Append(c);
        }
        var cleaned = sb.ToString();

        // 6. Pomlčky nikdy nesmí být na konci / na začátku, dvojité pomlčky smažeme.
        while (cleaned.Contains("--"))
            cleaned = cleaned.Replace("--", "-");

        // The result can be empty; BuildDocumentName then leaves that part out of the name.
        return cleaned.Trim('-');
    }
}
