using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Perceptron.Models.Documentation;
using Perceptron.Services.Documentation.GoogleDrive;

namespace Perceptron.ViewModels;

/// <summary>
/// Browsable file picker for Google Sheets. Shows folders and spreadsheets with search,
/// breadcrumb navigation, and single/double-click behaviors.
/// </summary>
public partial class SheetBrowserDialogViewModel : ViewModelBase
{
    private readonly IGoogleDriveService _driveService;
    private readonly ILogger<SheetBrowserDialogViewModel> _logger;
    private CancellationTokenSource? _searchCts;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private bool _isSearching;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private DriveFileInfo? _selectedFile;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>Files and folders currently displayed in the browser.</summary>
    public ObservableCollection<DriveFileInfo> Items { get; } = [];

    /// <summary>Breadcrumb trail showing current folder hierarchy.</summary>
    public ObservableCollection<BreadcrumbItem> Breadcrumbs { get; } = [];

    /// <summary>The selected spreadsheet when the user confirms, or null if cancelled.</summary>
    public DriveFileInfo? SelectedSpreadsheet { get; private set; }

    /// <summary>True when the user confirmed their selection vs. cancelled.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>Creates a new SheetBrowserDialogViewModel.</summary>
    public SheetBrowserDialogViewModel(
        IGoogleDriveService driveService,
        ILogger<SheetBrowserDialogViewModel> logger)
    {
        _driveService = driveService;
        _logger = logger;

        // Start at root
        Breadcrumbs.Add(new BreadcrumbItem { Name = "My Drive", FolderId = null });
    }

    /// <summary>Initializes the dialog by loading the root folder contents.</summary>
    public async Task InitializeAsync()
    {
        await LoadFolderAsync(null);
    }

    partial void OnSearchQueryChanged(string value)
    {
        // Cancel the pending search before replacing the source, for both cleared and new queries.
        _searchCts?.Cancel();

        if (string.IsNullOrWhiteSpace(value))
        {
            // Reload current folder when search is cleared
            _ = LoadFolderAsync(GetCurrentFolderId());
            return;
        }

        _searchCts = new CancellationTokenSource();
        var ct = _searchCts.Token;
        _ = DebounceAsync();

        async Task DebounceAsync()
        {
            try
            {
                // Each keystroke cancels the previous token, so a search only runs once the query
                // has stayed unchanged for 500 ms.
                await Task.Delay(500, ct);
                // Covers a cancellation that arrives just as the delay completes.
                if (!ct.IsCancellationRequested)
                    await SearchAsync(value, ct);
            }
            catch (OperationCanceledException) { }
        }
    }

    private async Task SearchAsync(string query, CancellationToken ct)
    {
        try
        {
            IsSearching = true;
            // Clear any earlier error before a new attempt so a stale message is not shown beside
            // fresh results.
            HasError = false;

            var results = await _driveService.SearchSheetsAsync(query, ct);
            Items.Clear();
            foreach (var item in results)
                Items.Add(item);
        }
        catch (OperationCanceledException)
        {
            // Expected on search cancellation
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to search for sheets");
            ErrorMessage = "Search failed. Please try again.";
            HasError = true;
        }
        finally
        {
            IsSearching = false;
        }
    }

    /// <summary>Loads or navigates to a folder and updates the item list.</summary>
    [RelayCommand]
    private async Task LoadFolderAsync(string? folderId)
    {
        try
        {
            IsLoading = true;
            HasError = false;
            // Clearing the query runs OnSearchQueryChanged, which cancels any pending debounced
            // search so it cannot later replace this folder listing.
            SearchQuery = string.Empty;

            var items = await _driveService.ListFolderAsync(folderId);
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load folder {FolderId}", folderId);
            ErrorMessage = "Failed to load folder contents.";
            HasError = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Navigates into a subfolder and updates breadcrumb trail.</summary>
    [RelayCommand]
    private async Task NavigateToFolderAsync(DriveFileInfo folder)
    {
        // Non-folders leave the trail and listing unchanged.
        if (!folder.IsFolder) return;

        // The crumb is added before loading, so it stays in the trail even if the load fails.
        Breadcrumbs.Add(new BreadcrumbItem { Name = folder.Name, FolderId = folder.Id });
        await LoadFolderAsync(folder.Id);
    }

    /// <summary>Navigates to a breadcrumb level, truncating deeper levels.</summary>
    [RelayCommand]
    private async Task NavigateToBreadcrumbAsync(BreadcrumbItem breadcrumb)
    {
        var index = -1;
        for (var i = 0; i < Breadcrumbs.Count; i++)
        {
            // Matching is by FolderId, so the root crumb with a null ID matches a null-ID
            // breadcrumb.
            if (Breadcrumbs[i].FolderId == breadcrumb.FolderId)
            {
                index = i;
                break;
            }
        }

        // If the breadcrumb is not in the trail, the trail stays as it is but its folder is still
        // loaded.
        if (index >= 0)
        {
            // Keeps entries up to and including the match. With four crumbs and a match at index
            // 1, two remain.
            while (Breadcrumbs.Count > index + 1)
                Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);
        }

        await LoadFolderAsync(breadcrumb.FolderId);
    }

    /// <summary>Handles double-click action on a file item.</summary>
    [RelayCommand]
    private void ItemDoubleClicked(DriveFileInfo? item)
    {
        if (item == null) return;

        if (item.IsFolder)
        {
            _ = NavigateToFolderAsync(item);
        }
        else if (item.IsSpreadsheet)
        {
            SelectSheet(item);
        }
    }

    /// <summary>Selects the currently highlighted spreadsheet and closes the dialog.</summary>
    [RelayCommand]
    private void SelectSheet(DriveFileInfo? sheet = null)
    {
        // An explicit argument from a double-click takes precedence over the highlighted item.
        var target = sheet ?? SelectedFile;
        // Folders and null are ignored, so Confirmed is only set together with a spreadsheet.
        if (target?.IsSpreadsheet != true) return;

        SelectedSpreadsheet = target;
        Confirmed = true;
    }

    /// <summary>Cancels the dialog without selection.</summary>
    [RelayCommand]
    private void Cancel()
    {
        Confirmed = false;
    }

    private string? GetCurrentFolderId()
    {
        // The last crumb is the folder being shown. An empty trail means root.
        return Breadcrumbs.Count > 0 ? Breadcrumbs[^1].FolderId : null;
    }
}

/// <summary>Represents a breadcrumb navigation item in the sheet browser.</summary>
public class BreadcrumbItem
{
    /// <summary>Display name of the breadcrumb.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Google Drive folder ID, null for root.</summary>
    public string? FolderId { get; set; }
}
