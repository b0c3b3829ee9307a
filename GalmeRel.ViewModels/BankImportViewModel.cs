/*
 * Imports a bank statement file. The user picks a format and a file through a delegate the view
 * supplies, and parsing and matching then fill Matches with BankMatchResult rows and summary
 * counts. Rows that are matched and still marked confirmed go to the service for confirmation, an
 * audit entry is written, and the form is reset for the next file. RecalculateSummary refreshes
 * the amount and the confirmed count whenever the view reports a change to a row's Potvrzeno.
 * IsParsed tells whether Matches holds a finished parse.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class BankImportViewModel : ViewModelBase
{
    private readonly IBankImportService _bankImportService;
    private readonly INavigationService _navigation;
    private readonly IAuditService _auditService;

    public BankImportViewModel(
        IBankImportService bankImportService,
        INavigationService navigation,
        IAuditService auditService)
    {
        _bankImportService = bankImportService;
        _navigation = navigation;
        _auditService = auditService;
    }

    /// <summary>Delegát pro otevření dialogu na výběr souboru (nastaví MainWindow).</summary>
    public Func<string?>? BrowseFileAction { get; set; }

    public IReadOnlyList<BankFormat> BankFormats => Enum.GetValues<BankFormat>().ToList();

    public ObservableCollection<BankMatchResult> Matches { get; } = new();

    [ObservableProperty]
    private BankFormat _selectedFormat;

    [ObservableProperty]
    private string? _selectedFilePath;

    [ObservableProperty]
    private bool _isParsed;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _matchedCount;

    [ObservableProperty]
    private int _unmatchedCount;

    [ObservableProperty]
    private decimal _matchedTotal;

    [ObservableProperty]
    private int _confirmedCount;

    [RelayCommand]
    private void BrowseFile()
    {
        // With no delegate assigned the command does nothing. A dialog that returns null or empty
        // keeps the previous path.
        if (BrowseFileAction is null) return;
        var path = BrowseFileAction();
        if (!string.IsNullOrEmpty(path))
            SelectedFilePath = path;
    }

    [RelayCommand]
    private async Task ParseAndMatchAsync()
    {
        if (string.IsNullOrEmpty(SelectedFilePath))
        {
            ShowToast("Vyberte soubor s bankovním výpisem.");
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // IsParsed and Matches are cleared before parsing, so a failed or empty file shows no
            // rows. On an empty file the counts from an earlier run keep their values.
            IsParsed = false;
            Matches.Clear();

            var transakce = await _bankImportService.ParseCsvAsync(SelectedFilePath, SelectedFormat);

            if (transakce.Count == 0)
            {
                ShowToast("Soubor neobsahuje žádné transakce.");
                return;
            }

            var results = await _bankImportService.MatchTransactionsAsync(transakce);

            Matches.Clear();
            foreach (var m in results)
                Matches.Add(m);

            TotalCount = results.Count;
            MatchedCount = results.Count(r => r.JeSpojeno);
            UnmatchedCount = results.Count(r => !r.JeSpojeno);
            // MatchedTotal sums only rows that are both matched and confirmed, while
            // ConfirmedCount counts every confirmed row. For example, rows of 100 (matched,
            // confirmed), 50 (matched, unconfirmed) and 20 (unmatched, confirmed) give
            // MatchedTotal 100 and ConfirmedCount 2.
            MatchedTotal = results.Where(r => r.JeSpojeno && r.Potvrzeno).Sum(r => r.Transakce.Castka);
            ConfirmedCount = results.Count(r => r.Potvrzeno);

            IsParsed = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při zpracování výpisu: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmMatchesAsync()
    {
        // This is the same filter MatchedTotal uses, so the sent rows match the shown amount.
        var toConfirm = Matches.Where(m => m.JeSpojeno && m.Potvrzeno).ToList();

        if (toConfirm.Count == 0)
        {
            ShowToast("Žádné transakce ke spárování.");
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;

            var confirmedCount = await _bankImportService.ConfirmMatchesAsync(toConfirm);

            // The audit call is not awaited, so the toast and the reset run without waiting for it
            // to finish.
            _auditService.LogAsync("Import plateb", "BankImport",
                $"Importováno {confirmedCount} plateb z bankovního výpisu");

            ShowToast($"Úspěšně spárováno {confirmedCount} plateb.");

            // Reset for next import
            IsParsed = false;
            // Only the results and the file path are cleared after confirmation. The count
            // properties keep their last values.
            Matches.Clear();
            SelectedFilePath = null;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při potvrzení párování: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void GoBack()
    {
        _navigation.NavigateTo<DashboardViewModel>();
    }

    /// <summary>Voláno z View při změně Potvrzeno na jednotlivém řádku.</summary>
    public void RecalculateSummary()
    {
        MatchedTotal = Matches.Where(m => m.JeSpojeno && m.Potvrzeno).Sum(m => m.Transakce.Castka);
        ConfirmedCount = Matches.Count(m => m.Potvrzeno);
    }
}
