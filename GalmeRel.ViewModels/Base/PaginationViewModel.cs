/*
 * Tracks paging state for a list and reloads data through a caller-supplied callback when a
 * command moves the page or changes its size. Each command first updates CurrentPage or PageSize,
 * then awaits the callback. UpdateFromResult copies totals and page number from a PagedResult and
 * raises notifications for the derived properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Services;

namespace GalmeRel.ViewModels.Base;

public partial class PaginationViewModel : ObservableObject
{
    private readonly Func<Task> _loadDataAsync;

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 50;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _totalPages;

    public int[] PageSizeOptions { get; } = [25, 50, 100, 250];

    public PaginationViewModel(Func<Task> loadDataAsync, int defaultPageSize = 50)
    {
        _loadDataAsync = loadDataAsync;
        // Sets the backing field directly, so no property-change notification fires during
        // construction.
        _pageSize = defaultPageSize;
    }

    public bool HasPreviousPage => CurrentPage > 1;
    public bool HasNextPage => CurrentPage < TotalPages;
    /// <summary>
    /// The shown count is the remainder on the final page: 120 records at size 50 on page 3 gives
    /// Math.Min(50, 120 - 100) = 20.
    /// </summary>
    public string StatusText => TotalCount == 0
        ? "Žádné záznamy"
        : $"Stránka {CurrentPage} z {TotalPages}  |  Zobrazeno {Math.Min(PageSize, TotalCount - (CurrentPage - 1) * PageSize)} z {TotalCount}";

    [RelayCommand]
    private async Task NextPageAsync()
    {
        if (!HasNextPage) return;
        CurrentPage++;
        await _loadDataAsync();
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (!HasPreviousPage) return;
        CurrentPage--;
        await _loadDataAsync();
    }

    [RelayCommand]
    private async Task FirstPageAsync()
    {
        if (CurrentPage == 1) return;
        CurrentPage = 1;
        await _loadDataAsync();
    }

    [RelayCommand]
    private async Task LastPageAsync()
    {
        if (CurrentPage == TotalPages) return;
        CurrentPage = TotalPages;
        await _loadDataAsync();
    }

    [RelayCommand]
    private async Task ChangePageSizeAsync(int newSize)
    {
        if (PageSize == newSize) return;
        PageSize = newSize;
        // Returns to page 1 because the old page may exceed the page count under the new size.
        CurrentPage = 1;
        await _loadDataAsync();
    }

    public void UpdateFromResult<T>(PagedResult<T> result)
    {
        TotalCount = result.TotalCount;
        TotalPages = result.TotalPages;
        CurrentPage = result.PageNumber;
        // These computed properties have no generated notifications, so bindings learn of their
        // new values through these explicit calls.
        OnPropertyChanged(nameof(HasPreviousPage));
        OnPropertyChanged(nameof(HasNextPage));
        OnPropertyChanged(nameof(StatusText));
    }

    // Reset to first page
    public void ResetToFirstPage()
    {
        CurrentPage = 1;
    }
}
