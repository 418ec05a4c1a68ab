/*
 * Wraps Google Drive v3 and Sheets v4 REST calls for finding spreadsheets, browsing folders and
 * reading tab names, titles, header rows and data rows. Each public method asks the auth service
 * for an access token and throws InvalidOperationException if it is null or empty. It then builds
 * a URL from a base address, sends a GET with a Bearer header on the injected HttpClient, and logs
 * the body and throws HttpRequestException on a non-success status. Successful JSON is read with
 * JsonDocument into plain lists, where missing properties become empty strings or zero rather than
 * errors. Every exception is logged once in the method's catch and rethrown unchanged.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Perceptron.Models.Documentation;
using Perceptron.Services.Documentation.GoogleSheets;

namespace Perceptron.Services.Documentation.GoogleDrive;

/// <summary>
/// Google Drive and Sheets API service implementation.
/// </summary>
public class GoogleDriveService : IGoogleDriveService
{
    /// <summary>
    /// Each base address is read from the environment once, when the type is first used, so
    /// changing the variable later has no effect on a running process. Only the host part is
    /// replaceable: an override value X becomes X followed by the fixed API path.
    /// </summary>
    private static readonly string DriveApiBase =
        (Environment.GetEnvironmentVariable("PERCEPTRON_GOOGLE_DRIVE_URL") ?? "https://www.googleapis.com") + "/drive/v3";
    private static readonly string SheetsApiBase =
        (Environment.GetEnvironmentVariable("PERCEPTRON_GOOGLE_SHEETS_URL") ?? "https://sheets.googleapis.com") + "/v4/spreadsheets";
    
    /// <summary>
    /// These MIME types are the filters in the Drive query strings. The folder type is used only by
    /// ListFolderAsync, so its results contain subfolders alongside spreadsheets.
    /// </summary>
    private const string SpreadsheetMimeType = "application/vnd.google-apps.spreadsheet";
    private const string FolderMimeType = "application/vnd.google-apps.folder";

    /// <summary>
    /// Consulted at the start of every public call, with no token held in this class, so a token
    /// refreshed or revoked by the auth service takes effect on the next call.
    /// </summary>
    private readonly GoogleSheetsAuthService _authService;
    /// <summary>
    /// Injected and shared across all calls. This class never disposes it, so its lifetime belongs
    /// to whoever supplied it.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<GoogleDriveService> _logger;

    public GoogleDriveService(
        GoogleSheetsAuthService authService,
        HttpClient httpClient,
        ILogger<GoogleDriveService> logger)
    {
        _authService = authService;
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<List<DriveFileInfo>> SearchSheetsAsync(string query, CancellationToken ct = default)
    {
        var results = new List<DriveFileInfo>();
        
        try
        {
            // The auth check sits inside the try, so a missing token is also logged by the catch
            // below before it propagates. No HTTP request is made in that case.
            var token = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("Not authenticated with Google");
            }

            // Search for spreadsheets with name containing the query
            var searchQuery = $"mimeType='{SpreadsheetMimeType}' and name contains '{EscapeQueryString(query)}' and trashed=false";
            // Escaping happens in two layers. EscapeQueryString protects the Drive string literal,
            // then Uri.EscapeDataString protects the URL. For query Bob's, the literal becomes
            // 'Bob\'s' before percent-encoding. The fields list asks only for the five properties
            // ParseFileList reads. Results are newest first, and only the first page of at most 50
            // is requested.
            var url = $"{DriveApiBase}/files?q={Uri.EscapeDataString(searchQuery)}&fields=files(id,name,mimeType,parents,modifiedTime)&orderBy=modifiedTime desc&pageSize=50";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            
            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status check so the error log below can include the
            // API's own error text.
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Drive search failed: {Response}", content);
                throw new HttpRequestException($"Drive search failed: {response.StatusCode}");
            }

            // The document is disposed at the end of the try block. ParseFileList copies every
            // value into new strings and DateTime values, so the returned list does not depend on
            // it.
            using var doc = JsonDocument.Parse(content);
            results = ParseFileList(doc.RootElement);
            
            _logger.LogDebug("Found {Count} spreadsheets matching '{Query}'", results.Count, query);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to search Drive for spreadsheets");
            // A bare throw keeps the original exception type and stack trace. Callers therefore
            // see InvalidOperationException for a missing token, HttpRequestException for a bad
            // status, or a JsonException from parsing.
            throw;
        }

        return results;
    }

    /// <inheritdoc />
    public async Task<List<DriveFileInfo>> ListFolderAsync(string? folderId = null, CancellationToken ct = default)
    {
        var results = new List<DriveFileInfo>();
        
        try
        {
            var token = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("Not authenticated with Google");
            }

            // 'root' is the special ID for My Drive root
            var parent = folderId ?? "root";
            // Matches direct children of the parent that are either folders or spreadsheets and
            // not in the trash. Files of any other type in the folder are not returned.
            var query = $"('{parent}' in parents) and " +
                        $"(mimeType='{FolderMimeType}' or mimeType='{SpreadsheetMimeType}') and " +
                        $"trashed=false";
            
            // orderBy=folder,name lists folders before files, each group sorted by name. pageSize
            // caps the result at 100 items, and only this single page is requested.
            var url = $"{DriveApiBase}/files?q={Uri.EscapeDataString(query)}&fields=files(id,name,mimeType,parents,modifiedTime)&orderBy=folder,name&pageSize=100";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            
            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Drive list folder failed: {Response}", content);
                throw new HttpRequestException($"Drive list folder failed: {response.StatusCode}");
            }

            using var doc = JsonDocument.Parse(content);
            results = ParseFileList(doc.RootElement);
            
            // The log substitutes "root" for a null folderId, matching the parent actually
            // queried.
            _logger.LogDebug("Listed {Count} items in folder {FolderId}", results.Count, folderId ?? "root");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list Drive folder");
            throw;
        }

        return results;
    }

    /// <inheritdoc />
    public async Task<List<SheetTabInfo>> GetSpreadsheetTabsAsync(string spreadsheetId, CancellationToken ct = default)
    {
        var tabs = new List<SheetTabInfo>();
        
        try
        {
            var token = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("Not authenticated with Google");
            }

            // The fields mask limits the response to each sheet's properties object, so no cell
            // data is transferred.
            var url = $"{SheetsApiBase}/{spreadsheetId}?fields=sheets.properties";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            
            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Failed to get spreadsheet tabs: {Response}", content);
                throw new HttpRequestException($"Failed to get spreadsheet tabs: {response.StatusCode}");
            }

            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;
            
            if (root.TryGetProperty("sheets", out var sheets))
            {
                foreach (var sheet in sheets.EnumerateArray())
                {
                    if (sheet.TryGetProperty("properties", out var props))
                    {
                        // A tab missing sheetId or index gets 0, and one missing a title gets "".
                        // GetInt32 throws if the JSON number is not a whole 32-bit value, which
                        // aborts the whole call through the catch below.
                        tabs.Add(new SheetTabInfo
                        {
                            SheetId = props.TryGetProperty("sheetId", out var sid) ? sid.GetInt32() : 0,
                            Title = props.TryGetProperty("title", out var title) ? title.GetString() ?? "" : "",
                            Index = props.TryGetProperty("index", out var idx) ? idx.GetInt32() : 0
                        });
                    }
                }
            }
            
            _logger.LogDebug("Found {Count} tabs in spreadsheet {Id}", tabs.Count, spreadsheetId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get spreadsheet tabs");
            throw;
        }

        // Sorting happens after the try, so the result follows each tab's index property rather
        // than the array order of the response. OrderBy is stable, so tabs that defaulted to index
        // 0 keep their relative order.
        return tabs.OrderBy(t => t.Index).ToList();
    }

    /// <inheritdoc />
    public async Task<List<string>> GetHeaderRowAsync(string spreadsheetId, string tabName, int headerRow = 1, CancellationToken ct = default)
    {
        var headers = new List<string>();
        
        try
        {
            var token = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("Not authenticated with Google");
            }

            // Get the header row (just one row)
            var range = $"{QuoteSheetName(tabName)}!{headerRow}:{headerRow}";
            // An A1 range with a row number on both sides spans every column of that row. For tab
            // Q1 Data and headerRow 3 it becomes 'Q1 Data'!3:3, which is then percent-encoded into
            // the URL path.
            var url = $"{SheetsApiBase}/{spreadsheetId}/values/{Uri.EscapeDataString(range)}";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            
            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Failed to get header row: {Response}", content);
                throw new HttpRequestException($"Failed to get header row: {response.StatusCode}");
            }

            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;
            
            // If the response has no values array, or the array is empty, the method returns an
            // empty list rather than throwing.
            if (root.TryGetProperty("values", out var values))
            {
                var rows = values.EnumerateArray().ToList();
                if (rows.Count > 0)
                {
                    foreach (var cell in rows[0].EnumerateArray())
                    {
                        // JsonElement.GetString throws InvalidOperationException for a non-string,
                        // non-null JSON value, so a numeric or boolean cell in the response would
                        // fail the whole call. A JSON null becomes "".
                        headers.Add(cell.GetString() ?? "");
                    }
                }
            }
            
            _logger.LogDebug("Found {Count} headers in row {Row}", headers.Count, headerRow);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get header row");
            throw;
        }

        return headers;
    }

    /// <inheritdoc />
    public async Task<string> GetSpreadsheetTitleAsync(string spreadsheetId, CancellationToken ct = default)
    {
        try
        {
            var token = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("Not authenticated with Google");
            }

            // The fields mask requests only the spreadsheet's title, so the response body stays
            // small.
            var url = $"{SheetsApiBase}/{spreadsheetId}?fields=properties.title";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            
            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Failed to get spreadsheet title: {Response}", content);
                throw new HttpRequestException($"Failed to get spreadsheet title: {response.StatusCode}");
            }

            using var doc = JsonDocument.Parse(content);
            if (doc.RootElement.TryGetProperty("properties", out var props) &&
                props.TryGetProperty("title", out var title))
            {
                return title.GetString() ?? "";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get spreadsheet title");
            throw;
        }

        // Reached only when the request succeeded but the response lacked properties.title. The
        // caller gets "" rather than an exception.
        return "";
    }

    #region Private Helpers

    /// <summary>
    /// Turns a Drive files.list response into DriveFileInfo objects. Absent id, name or mimeType
    /// become "", and a response with no files property yields an empty list.
    /// </summary>
    private static List<DriveFileInfo> ParseFileList(JsonElement root)
    {
        var results = new List<DriveFileInfo>();
        
        if (root.TryGetProperty("files", out var files))
        {
            foreach (var file in files.EnumerateArray())
            {
                var info = new DriveFileInfo
                {
                    Id = file.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                    Name = file.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
                    MimeType = file.TryGetProperty("mimeType", out var mime) ? mime.GetString() ?? "" : ""
                };
                
                // Only the first parent is kept. ParentId stays unset when parents is missing or
                // empty.
                if (file.TryGetProperty("parents", out var parents) && parents.GetArrayLength() > 0)
                {
                    info.ParentId = parents[0].GetString();
                }
                
                // ModifiedTime is set only when the string parses with DateTime.TryParse's default
                // culture-sensitive rules. Otherwise it keeps its default value, and the file is
                // still included.
                if (file.TryGetProperty("modifiedTime", out var modified) && 
                    DateTime.TryParse(modified.GetString(), out var modTime))
                {
                    info.ModifiedTime = modTime;
                }
                
                results.Add(info);
            }
        }
        
        return results;
    }

    /// <summary>
    /// Get data rows from a spreadsheet starting at a specific row.
    /// </summary>
    /// <param name="spreadsheetId">The spreadsheet ID.</param>
    /// <param name="tabName">The tab name.</param>
    /// <param name="startRow">First row to fetch (1-indexed).</param>
    /// <param name="count">Number of rows to fetch.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of rows, each row is a list of cell values.</returns>
    public async Task<List<List<string>>> GetDataRowsAsync(
        string spreadsheetId, 
        string tabName, 
        int startRow = 2, 
        int count = 3, 
        CancellationToken ct = default)
    {
        // Rows come back as ragged lists, with no padding. A row may have fewer cells than the
        // header row, and fewer than count rows may be returned when the sheet ends early.
        var results = new List<List<string>>();
        
        try
        {
            var token = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("Not authenticated with Google");
            }

            // Build range like "'Sheet1'!2:4"
            var endRow = startRow + count - 1;
            // The end row is inclusive, so startRow 10 with count 5 gives endRow 14 and the range
            // 'Sheet1'!10:14 for a tab named Sheet1.
            var range = $"{QuoteSheetName(tabName)}!{startRow}:{endRow}";
            var url = $"{SheetsApiBase}/{spreadsheetId}/values/{Uri.EscapeDataString(range)}";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            
            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Failed to get data rows: {Response}", content);
                throw new HttpRequestException($"Failed to get data rows: {response.StatusCode}");
            }

            using var doc = JsonDocument.Parse(content);
            
            if (doc.RootElement.TryGetProperty("values", out var values))
            {
                // Each inner array is one row in order from startRow. Cells go through the same
                // GetString rule as the header row, so a JSON null cell becomes "".
                foreach (var row in values.EnumerateArray())
                {
                    var cells = new List<string>();
                    foreach (var cell in row.EnumerateArray())
                    {
                        cells.Add(cell.GetString() ?? "");
                    }
                    results.Add(cells);
                }
            }
            
            _logger.LogDebug("Fetched {Count} data rows from {Tab}", results.Count, tabName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get data rows");
            throw;
        }

        return results;
    }

    /// <summary>
    /// Drive query literals are wrapped in single quotes, so each embedded quote is prefixed with a
    /// backslash. For example, O'Neil becomes O\'Neil.
    /// </summary>
    private static string EscapeQueryString(string value)
    {
        // Drive API query escaping - escape single quotes
        return value.Replace("'", "\\'");
    }

    /// <summary>
    /// Wraps a tab name in single quotes for A1 notation, doubling any embedded single quotes.
    /// </summary>
    internal static string QuoteSheetName(string tabName)
    {
        // The name is always quoted, even when A1 notation would not need it, and embedded quotes
        // are doubled. For example, tab It's becomes 'It''s', so names with spaces or punctuation
        // form valid ranges.
        return "'" + tabName.Replace("'", "''") + "'";
    }

    #endregion
}
