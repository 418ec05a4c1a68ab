using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Perceptron.Models.Documentation;
using Perceptron.Services.Documentation;
using Perceptron.Services.Documentation.GoogleDrive;

namespace Perceptron.ViewModels;

/// <summary>
/// ViewModel for the sheet configuration step.
/// Handles spreadsheet selection, tab selection, and header row configuration.
/// </summary>
public partial class SheetConfigurationViewModel : ViewModelBase
{
    private readonly IGoogleDriveService _driveService;
    private readonly IColumnMappingDetector _columnMappingDetector;
    private readonly ILogger _logger;
    /// <summary>
    /// Token source of the most recent header and preview load; each new load cancels it and
    /// replaces it, so only the latest load is live.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    public ColumnMappingViewModel ColumnMapping { get; }

    public string SpreadsheetId { get; private set; } = string.Empty;

    [ObservableProperty]
    private string _spreadsheetTitle = string.Empty;

    public ObservableCollection<SheetTabInfo> AvailableTabs { get; } = [];

    [ObservableProperty]
    private SheetTabInfo? _selectedTab;

    [ObservableProperty]
    private int _headerRow = 1;

    [ObservableProperty]
    private bool _isDefaultTemplate;

    /// <summary>
    /// When true, skip auto-detection from the next SelectedTab change.
    /// Used when programmatically restoring a saved selection.
    /// </summary>
    private bool _suppressAutoDetect;

    [ObservableProperty]
    private bool _isLoadingTabs;

    [ObservableProperty]
    private bool _isLoadingHeaders;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public SheetConfigurationViewModel(
        IGoogleDriveService driveService,
        IColumnMappingDetector columnMappingDetector,
        ILogger logger)
    {
        _driveService = driveService;
        _columnMappingDetector = columnMappingDetector;
        _logger = logger;
        ColumnMapping = new ColumnMappingViewModel(columnMappingDetector);
    }

    /// <summary>
    /// Initializes the configuration by loading the spreadsheet title and available tabs.
    /// </summary>
    /// <param name="spreadsheetId">The Google Sheets spreadsheet ID</param>
    public async Task InitializeAsync(string spreadsheetId)
    {
        SpreadsheetId = spreadsheetId;
        ErrorMessage = string.Empty;
        IsLoadingTabs = true;

        try
        {
            // Load spreadsheet title
            var title = await _driveService.GetSpreadsheetTitleAsync(spreadsheetId);
            SpreadsheetTitle = title;

            // Load available tabs
            var tabs = await _driveService.GetSpreadsheetTabsAsync(spreadsheetId);
            // Cleared only after the fetch succeeds, so a failed fetch keeps the previous tabs.
            AvailableTabs.Clear();
            foreach (var tab in tabs)
            {
                AvailableTabs.Add(tab);
            }

            // Select the first tab by default
            if (AvailableTabs.Count > 0)
            {
                // Raises OnSelectedTabChanged, which starts the header load without awaiting it.
                // This method can return while IsLoadingHeaders is still true.
                SelectedTab = AvailableTabs[0];
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize sheet configuration");
            ErrorMessage = $"Failed to load spreadsheet: {ex.Message}";
        }
        finally
        {
            IsLoadingTabs = false;
        }
    }

    /// <summary>
    /// Pre-fills the configuration from an existing sheet profile.
    /// </summary>
    /// <param name="profile">The existing sheet profile</param>
    public async Task InitializeFromProfileAsync(SheetProfile profile)
    {
        SpreadsheetId = profile.SpreadsheetId;
        SpreadsheetTitle = profile.SheetDisplayName;
        HeaderRow = profile.HeaderRow;
        IsDefaultTemplate = profile.IsDefaultTemplate;
        ErrorMessage = string.Empty;
        IsLoadingTabs = true;

        try
        {
            // Load available tabs first
            var tabs = await _driveService.GetSpreadsheetTabsAsync(profile.SpreadsheetId);
            AvailableTabs.Clear();
            foreach (var tab in tabs)
            {
                AvailableTabs.Add(tab);
            }

            // Find and select the matching tab (suppress auto-detect)
            var matchingTab = AvailableTabs.FirstOrDefault(t => t.Title == profile.TabName);
            if (matchingTab != null)
            {
                // Selecting without auto-detect keeps detected mappings from replacing the saved
                // ones restored by LoadFrom below. Headers load here with no token, so a later tab
                // change cannot cancel this path.
                SetSelectedTabWithoutAutoDetect(matchingTab);

                // Load headers for the selected tab
                await LoadHeadersAsync();

                // Restore column mappings from profile
                ColumnMapping.LoadFrom(profile);

                // Load preview rows and detect target properties
                await LoadPreviewRowsAsync();
            }
            else if (AvailableTabs.Count > 0)
            {
                // If the saved tab is no longer available, select the first one
                SelectedTab = AvailableTabs[0];
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize from profile");
            ErrorMessage = $"Failed to load spreadsheet: {ex.Message}";
        }
        finally
        {
            IsLoadingTabs = false;
        }
    }

    /// <summary>
    /// Sets the selected tab without triggering auto-detection.
    /// Used when restoring from a saved profile where we want to preserve the saved column mappings.
    /// </summary>
    private void SetSelectedTabWithoutAutoDetect(SheetTabInfo tab)
    {
        // OnSelectedTabChanged runs synchronously inside the setter, so it sees the flag as true.
        // Assigning the tab that is already selected raises no change at all.
        _suppressAutoDetect = true;
        SelectedTab = tab;
        _suppressAutoDetect = false;
    }

    [RelayCommand]
    private async Task ReloadHeadersAsync()
    {
        await LoadHeadersAndPreviewWithCancellationAsync();
    }

    /// <summary>
    /// Loads headers and preview rows with cancellation support for overlapping loads.
    /// </summary>
    private async Task LoadHeadersAndPreviewWithCancellationAsync()
    {
        // Cancel any pending load operation
        _loadCts?.Cancel();
        // Cancelling happens before the null check below, so clearing the selection still cancels
        // a load already running.
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;

        if (SelectedTab == null)
        {
            return;
        }

        IsLoadingHeaders = true;
        ErrorMessage = string.Empty;

        try
        {
            await LoadHeadersAsync(ct);
            // Stops a superseded load before auto-detect and the preview fetch.
            if (ct.IsCancellationRequested) return;

            // Auto-detect column mappings
            ColumnMapping.AutoDetectCommand.Execute(null);

            // Load preview rows and detect target properties
            await LoadPreviewRowsAsync(ct);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Header load cancelled");
        }
        catch (Exception ex)
        {
            // Failures from a superseded load are dropped so they don't overwrite the newer load's
            // error state.
            if (!ct.IsCancellationRequested)
            {
                _logger.LogError(ex, "Failed to load headers and preview");
                ErrorMessage = $"Failed to load headers: {ex.Message}";
            }
        }
        finally
        {
            // A superseded load leaves the flag alone, because the newer load that cancelled it
            // owns it and clears it when that load finishes.
            if (!ct.IsCancellationRequested)
            {
                IsLoadingHeaders = false;
            }
        }
    }

    private async Task LoadHeadersAsync(CancellationToken ct = default)
    {
        if (SelectedTab == null)
        {
            return;
        }

        var headers = await _driveService.GetHeaderRowAsync(
            SpreadsheetId,
            SelectedTab.Title,
            HeaderRow,
            ct);

        ColumnMapping.SetHeaders(headers);
    }

    private async Task LoadPreviewRowsAsync(CancellationToken ct = default)
    {
        if (SelectedTab == null)
        {
            return;
        }

        try
        {
            // Example: HeaderRow 3 gives preview rows 4 to 6.
            var startRow = HeaderRow + 1; // Data starts after header row
            var previewRows = await _driveService.GetDataRowsAsync(
                SpreadsheetId,
                SelectedTab.Title,
                startRow,
                3, // Show 3 preview rows
                ct);

            ColumnMapping.SetPreviewRows(previewRows);
        }
        catch (OperationCanceledException)
        {
            // Passes cancellation up so the general catch below does not log it as a preview
            // failure.
            throw; // Re-throw cancellation to be handled by caller
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load preview rows");
            // Don't fail the whole operation - headers are still usable
        }
    }

    /// <summary>
    /// Applies the current configuration to a sheet profile.
    /// </summary>
    /// <param name="profile">The profile to update</param>
    public void ApplyToProfile(SheetProfile profile)
    {
        // Fallback tab name when nothing is selected.
        profile.TabName = SelectedTab?.Title ?? "Sheet1";
        profile.SheetDisplayName = SpreadsheetTitle;
        profile.SpreadsheetId = SpreadsheetId;
        profile.HeaderRow = HeaderRow;
        // Always derived from HeaderRow, so header row 1 gives StartRow 2. Any StartRow already on
        // the profile is overwritten.
        profile.StartRow = HeaderRow + 1; // Data starts after header
        profile.IsDefaultTemplate = IsDefaultTemplate;

        // Apply column mappings
        ColumnMapping.ApplyTo(profile);
    }

    /// <summary>
    /// Pre-fills the configuration from a template profile.
    /// </summary>
    /// <param name="template">The template profile</param>
    public void ApplyTemplate(SheetProfile template)
    {
        // HeaderRow is the only value taken from the template.
        HeaderRow = template.HeaderRow;
        // Don't copy IsDefaultTemplate - the new profile shouldn't automatically be default
    }

    partial void OnSelectedTabChanged(SheetTabInfo? value)
    {
        if (value != null && !_suppressAutoDetect)
        {
            // Discarded task: the method catches its own exceptions, and overlapping calls are
            // resolved through _loadCts.
            _ = LoadHeadersAndPreviewWithCancellationAsync();
        }
    }
}
