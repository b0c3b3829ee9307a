/*
 * Loads audit log entries one page at a time, filtered by search text and an optional date range.
 * The filter commands and initialization reset paging to the first page and then call the shared
 * page loader. PaginationViewModel calls that same loader directly when the page changes, so the
 * current filters apply on every page. The loader replaces the contents of Logs and copies the
 * total count from the service result.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class AuditLogViewModel : ViewModelBase
{
    private readonly IAuditService _auditService;
    private readonly ISettingsService _settingsService;

    public ObservableCollection<AuditLog> Logs { get; } = new();

    public PaginationViewModel Paging { get; }

    [ObservableProperty]
    private string? _searchText;

    [ObservableProperty]
    private DateTime? _filterDatumOd;

    [ObservableProperty]
    private DateTime? _filterDatumDo;

    [ObservableProperty]
    private int _totalCount;

    public AuditLogViewModel(IAuditService auditService, ISettingsService settingsService)
    {
        _auditService = auditService;
        _settingsService = settingsService;
        // Paging calls back into NacistStrankuAsync on page changes; the page size of 50 applies only
        // until InitializeAsync reads the stored setting.
        Paging = new PaginationViewModel(NacistStrankuAsync, defaultPageSize: 50);
    }

    public override async Task InitializeAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        // If no settings come back, the page size falls back to 50, the same as the constructor
        // default.
        Paging.PageSize = settings?.VychoziPocetZaznamu ?? 50;
        await LoadLogsAsync();
    }

    /// <summary>„Filtrovat" začíná od první stránky; stránkování filtruje dál na zvolené stránce.</summary>
    [RelayCommand]
    private Task LoadLogsAsync()
    {
        Paging.ResetToFirstPage();
        return NacistStrankuAsync();
    }

    /// <summary>
    /// This loader is shared by the filter commands and by Paging. It reads the filter properties
    /// and the current page at call time. A failing service call leaves Logs unchanged and only
    /// sets ErrorMessage.
    /// </summary>
    private async Task NacistStrankuAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;

            var result = await _auditService.GetLogsPagedAsync(
                SearchText, FilterDatumOd, FilterDatumDo,
                Paging.CurrentPage, Paging.PageSize);

            Logs.Clear();
            foreach (var log in result.Items)
                Logs.Add(log);
            Paging.UpdateFromResult(result);
            TotalCount = result.TotalCount;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při načítání protokolu: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = null;
        FilterDatumOd = null;
        FilterDatumDo = null;
        // The filters are cleared first so that the reload sees them as null. LoadLogsAsync resets
        // to the first page again.
        Paging.ResetToFirstPage();
        await LoadLogsAsync();
    }
}
