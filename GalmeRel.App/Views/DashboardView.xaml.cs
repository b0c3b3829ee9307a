/*
 * Adds two actions to the invoice dashboard: Ctrl+N starts a new invoice, and an Excel export
 * writes the current list to an .xlsx file. Both read the view model's SelectedTabIndex, where 0
 * picks issued invoices and any other value picks received ones. The export asks for a path,
 * builds one worksheet with a bold header row and one row per invoice, formats the date and amount
 * columns, and saves. Any exception while building or saving is shown in an error message box and
 * is not rethrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClosedXML.Excel;
using GalmeRel.ViewModels;

namespace GalmeRel.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
        // PreviewKeyDown tunnels from the root, so the shortcut is seen before the focused child
        // control can consume the key.
        PreviewKeyDown += DashboardView_PreviewKeyDown;
    }

    /// <summary>
    /// Modifiers must equal Control exactly, so Ctrl+Shift+N or Ctrl+Alt+N does nothing here.
    /// </summary>
    private void DashboardView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+N - nová faktura pro aktuální záložku
        if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control)
        {
            var vm = DataContext as DashboardViewModel;
            if (vm != null)
            {
                if (vm.SelectedTabIndex == 0)
                    vm.NewIssuedInvoiceCommand.Execute(null);
                else
                    vm.NewReceivedInvoiceCommand.Execute(null);
                // The key is marked handled only when a view model exists; without one, Ctrl+N
                // passes on to the focused control.
                e.Handled = true;
            }
        }
    }

    private void ExportXls_Click(object sender, RoutedEventArgs e)
    {
        // Ask user where to save
        var vm = DataContext as DashboardViewModel;
        if (vm == null) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel soubory (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            FileName = vm.SelectedTabIndex == 0 ? "Faktury_vydane" : "Faktury_prijate"
        };

        // A cancelled dialog (false or null) ends the export before any workbook is created.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // The workbook is disposed when the try block exits, including when SaveAs throws.
            using var workbook = new XLWorkbook();
            if (vm.SelectedTabIndex == 0)
            {
                ExportIssuedInvoices(workbook, vm);
            }
            else
            {
                ExportReceivedInvoices(workbook, vm);
            }

            workbook.SaveAs(dialog.FileName);
            System.Windows.MessageBox.Show("Export byl úspěšně dokončen.", "Export XLS",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Chyba při exportu: {ex.Message}", "Export XLS",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private static void ExportIssuedInvoices(XLWorkbook workbook, DashboardViewModel vm)
    {
        var ws = workbook.Worksheets.Add("Faktury vydané");

        // Header
        var headers = new[] { "Číslo faktury", "Odběratel", "Datum vydání", "Splatnost", "Zaplaceno dne", "Stav", "Částka bez DPH", "DPH", "Částka s DPH", "Účtuje firma" };
        for (int i = 0; i < headers.Length; i++)
        {
            ws.Cell(1, i + 1).Value = headers[i];
            ws.Cell(1, i + 1).Style.Font.Bold = true;
        }

        // Data starts under the header, and after the loop row is one past the last written row;
        // with 3 invoices, rows 2 to 4 are filled and row ends at 5, so lastRow is 4.
        int row = 2;
        foreach (var inv in vm.IssuedInvoices)
        {
            ws.Cell(row, 1).Value = inv.CisloFaktury;
            // A missing contact, state or company writes an empty string, so the cell is never
            // left null.
            ws.Cell(row, 2).Value = inv.Adresar?.Nazev ?? "";
            SetDateCell(ws.Cell(row, 3), inv.DatumVydani);
            SetDateCell(ws.Cell(row, 4), inv.DatumSplatnosti);
            SetDateCell(ws.Cell(row, 5), inv.DatumZaplaceni);
            ws.Cell(row, 6).Value = inv.Stav ?? "";
            ws.Cell(row, 7).Value = inv.CenaCelBezDph;
            ws.Cell(row, 8).Value = inv.CenaCelDph;
            ws.Cell(row, 9).Value = inv.CenaCelSDph;
            ws.Cell(row, 10).Value = inv.UctujeFy ?? "";
            row++;
        }

        // Format number columns
        FormatCurrencyColumns(ws, row - 1, 7, 8, 9);
        // Widths are fitted only after all values and formats are set, so the dates and grouped
        // amounts fit.
        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// Same ten-column layout as the issued export; only the sheet name, the second header and the
    /// source collection differ, so any column change must be made in both methods.
    /// </summary>
    private static void ExportReceivedInvoices(XLWorkbook workbook, DashboardViewModel vm)
    {
        var ws = workbook.Worksheets.Add("Faktury přijaté");

        var headers = new[] { "Číslo faktury", "Dodavatel", "Datum vydání", "Splatnost", "Zaplaceno dne", "Stav", "Částka bez DPH", "DPH", "Částka s DPH", "Účtuje firma" };
        for (int i = 0; i < headers.Length; i++)
        {
            ws.Cell(1, i + 1).Value = headers[i];
            ws.Cell(1, i + 1).Style.Font.Bold = true;
        }

        int row = 2;
        foreach (var inv in vm.ReceivedInvoices)
        {
            ws.Cell(row, 1).Value = inv.CisloFaktury;
            ws.Cell(row, 2).Value = inv.Adresar?.Nazev ?? "";
            SetDateCell(ws.Cell(row, 3), inv.DatumVydani);
            SetDateCell(ws.Cell(row, 4), inv.DatumSplatnosti);
            SetDateCell(ws.Cell(row, 5), inv.DatumZaplaceni);
            ws.Cell(row, 6).Value = inv.Stav ?? "";
            ws.Cell(row, 7).Value = inv.CenaCelBezDph;
            ws.Cell(row, 8).Value = inv.CenaCelDph;
            ws.Cell(row, 9).Value = inv.CenaCelSDph;
            ws.Cell(row, 10).Value = inv.UctujeFy ?? "";
            row++;
        }

        FormatCurrencyColumns(ws, row - 1, 7, 8, 9);
        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// A null date leaves the cell blank. Otherwise a real date value is stored with a display
    /// format, so Excel can still sort and filter it as a date.
    /// </summary>
    private static void SetDateCell(IXLCell cell, DateTime? date)
    {
        if (date.HasValue)
        {
            cell.Value = date.Value;
            cell.Style.NumberFormat.Format = "dd.MM.yyyy";
        }
    }

    private static void FormatCurrencyColumns(IXLWorksheet ws, int lastRow, params int[] columns)
    {
        // With no invoices, lastRow is 1 and nothing is formatted, so only rows 2 and below ever
        // get the number format.
        if (lastRow < 2) return;
        foreach (var col in columns)
        {
            // Thousands grouping with two decimals, for example 12345.6 shows as 12,345.60, with
            // separators following Excel's locale.
            ws.Range(2, col, lastRow, col).Style.NumberFormat.Format = "#,##0.00";
        }
    }
}
