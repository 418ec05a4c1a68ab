using Perceptron.Models.Documentation;

namespace Perceptron.Services.Documentation.GoogleDrive;

/// <summary>
/// Service for Google Drive operations including search and sheet tab discovery.
/// </summary>
public interface IGoogleDriveService
{
    /// <summary>
    /// Searches for Google Sheets by name.
    /// </summary>
    Task<List<DriveFileInfo>> SearchSheetsAsync(string query, CancellationToken ct = default);

    /// <summary>
    /// Lists Google Sheets in a folder (or root if no folder specified).
    /// </summary>
    Task<List<DriveFileInfo>> ListFolderAsync(string? folderId = null, CancellationToken ct = default);

    /// <summary>
    /// Gets the tabs (sheets) in a spreadsheet.
    /// </summary>
    Task<List<SheetTabInfo>> GetSpreadsheetTabsAsync(string spreadsheetId, CancellationToken ct = default);

    /// <summary>
    /// Gets the header row from a spreadsheet tab.
    /// </summary>
    Task<List<string>> GetHeaderRowAsync(string spreadsheetId, string tabName, int headerRow = 1, CancellationToken ct = default);

    /// <summary>
    /// Gets the title of a spreadsheet.
    /// </summary>
    Task<string?> GetSpreadsheetTitleAsync(string spreadsheetId, CancellationToken ct = default);

    /// <summary>
    /// Gets data rows from a spreadsheet tab.
    /// </summary>
    Task<List<List<string>>> GetDataRowsAsync(string spreadsheetId, string tabName, int startRow = 2, int count = 3, CancellationToken ct = default);
}
