/*
 * Reads, appends and updates device rows in one Google Sheets tab through the Sheets v4 values
 * REST endpoints, sending a bearer token from the auth service with each request. A SheetProfile
 * supplies zero-based column positions, and GetMaxMappedColumn sets both the width of the read
 * range and the length of each written row. ParseRow turns sheet rows into devices and CreateRow
 * does the reverse. SyncDevicesAsync reads the sheet once, indexes the rows by normalized MAC,
 * updates matching rows in place by RowNumber and appends the rest. The read, add and update
 * methods log failures and rethrow them.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Perceptron.Models.Documentation;
using Perceptron.Models.Documentation.GoogleSheets;
using Perceptron.Services.Documentation.GoogleDrive;

namespace Perceptron.Services.Documentation.GoogleSheets;

/// <summary>
/// Documentation provider using Google Sheets API.
/// Implements read/write operations for device documentation.
/// </summary>
public class GoogleSheetsProvider : IDocumentationProvider
{
    /// <summary>
    /// Read once when the type is initialized, so changing the environment variable later has no
    /// effect. The variable must not end in a slash, because "/v4/spreadsheets" is appended
    /// directly.
    /// </summary>
    private static readonly string SheetsApiBase =
        (Environment.GetEnvironmentVariable("PERCEPTRON_GOOGLE_SHEETS_URL") ?? "https://sheets.googleapis.com") + "/v4/spreadsheets";

    private readonly GoogleSheetsAuthService _authService;
    private readonly HttpClient _httpClient;
    private readonly ILogger<GoogleSheetsProvider> _logger;

    public GoogleSheetsProvider(
        GoogleSheetsAuthService authService,
        HttpClient httpClient,
        ILogger<GoogleSheetsProvider> logger)
    {
        _authService = authService;
        _httpClient = httpClient;
        _logger = logger;
    }

    public string ProviderName => "Google Sheets";

    /// <summary>
    /// Only checks that a non-empty token can be obtained; it sends no request to the Sheets API
    /// and ignores the cancellation token.
    /// </summary>
    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        var token = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
        return !string.IsNullOrEmpty(token);
    }

    public async Task<List<DocumentedDevice>> GetDevicesAsync(
        SheetProfile profile,
        CancellationToken ct = default)
    {
        var devices = new List<DocumentedDevice>();

        try
        {
            var token = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("Not authenticated with Google Sheets");

            // Read all data from the sheet
            var maxCol = GetMaxMappedColumn(profile);
            // The range starts at column A on StartRow and has no end row, so every data row down
            // to the end of the tab is returned. It is escaped as a whole because the quoted tab
            // name, '!' and ':' cannot appear raw in the URL path.
            var range = $"{GoogleDriveService.QuoteSheetName(profile.TabName)}!A{profile.StartRow}:{SheetProfile.IndexToColumnLetter(maxCol)}";
            var url = $"{SheetsApiBase}/{profile.SpreadsheetId}/values/{Uri.EscapeDataString(range)}";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status check so that the API's error text can be logged.
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Failed to read sheet: {Response}", content);
                throw new HttpRequestException($"Failed to read sheet: {response.StatusCode}");
            }

            var result = JsonSerializer.Deserialize(content, DocumentationJsonContext.Default.GoogleSheetsValueRange);
            // The API leaves out "values" when the range holds no data, which is treated as an
            // empty sheet rather than an error.
            if (result?.Values == null)
            {
                _logger.LogInformation("Sheet is empty");
                return devices;
            }

            // The counter advances for every returned row, including skipped blank rows and rows
            // without a MAC, so each device's RowNumber matches its real sheet row for later
            // updates.
            var rowNumber = profile.StartRow;
            foreach (var row in result.Values)
            {
                if (profile.SkipBlankRows && IsRowEmpty(row))
                {
                    rowNumber++;
                    continue;
                }

                // A row with an empty MAC cell yields null and is dropped, but it still uses up a
                // row number.
                var device = ParseRow(profile, row, rowNumber);
                if (device != null)
                    devices.Add(device);

                rowNumber++;
            }

            _logger.LogInformation("Read {Count} devices from Google Sheet", devices.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get devices from Google Sheet");
            // A bare throw keeps the original stack trace after logging, so callers still see the
            // failure.
            throw;
        }

        return devices;
    }

    public async Task AddDeviceAsync(
        SheetProfile profile,
        DocumentedDevice device,
        CancellationToken ct = default)
    {
        try
        {
            var token = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("Not authenticated with Google Sheets");

            var row = CreateRow(profile, device);
            var maxCol = GetMaxMappedColumn(profile);
            // The column-only range lets the append call find the last row of the table itself.
            // INSERT_ROWS inserts new rows instead of overwriting cells below the table.
            // USER_ENTERED makes Sheets parse the values as if typed, so the LastSeen text can
            // become a date cell.
            var range = $"{GoogleDriveService.QuoteSheetName(profile.TabName)}!A:{SheetProfile.IndexToColumnLetter(maxCol)}";

            var rangeData = new GoogleSheetsValueRange
            {
                Range = range,
                MajorDimension = "ROWS",
                Values = [row]
            };

            var json = JsonSerializer.Serialize(rangeData, DocumentationJsonContext.Default.GoogleSheetsValueRange);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var url = $"{SheetsApiBase}/{profile.SpreadsheetId}/values/{Uri.EscapeDataString(range)}:append" +
                      "?valueInputOption=USER_ENTERED&insertDataOption=INSERT_ROWS";

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = content;

            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var responseContent = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Failed to append row: {Response}", responseContent);
                throw new HttpRequestException($"Failed to append row: {response.StatusCode}");
            }

            _logger.LogInformation("Added device {Name} to Google Sheet", device.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add device to Google Sheet");
            throw;
        }
    }

    public async Task UpdateDeviceAsync(
        SheetProfile profile,
        DocumentedDevice device,
        CancellationToken ct = default)
    {
        // The check runs before the try block, so a missing row number is thrown without being
        // logged.
        if (device.RowNumber <= 0)
            throw new ArgumentException("Device must have a valid RowNumber for update", nameof(device));

        try
        {
            var token = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("Not authenticated with Google Sheets");

            var row = CreateRow(profile, device);
            var maxCol = GetMaxMappedColumn(profile);
            // Both ends are pinned to the device's row, so the PUT overwrites only that row, from
            // column A through the last mapped column.
            var range = $"{GoogleDriveService.QuoteSheetName(profile.TabName)}!A{device.RowNumber}:{SheetProfile.IndexToColumnLetter(maxCol)}{device.RowNumber}";

            var rangeData = new GoogleSheetsValueRange
            {
                Range = range,
                MajorDimension = "ROWS",
                Values = [row]
            };

            var json = JsonSerializer.Serialize(rangeData, DocumentationJsonContext.Default.GoogleSheetsValueRange);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var url = $"{SheetsApiBase}/{profile.SpreadsheetId}/values/{Uri.EscapeDataString(range)}" +
                      "?valueInputOption=USER_ENTERED";

            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = content;

            var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var responseContent = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Failed to update row: {Response}", responseContent);
                throw new HttpRequestException($"Failed to update row: {response.StatusCode}");
            }

            _logger.LogInformation("Updated device {Name} at row {Row}", device.Name, device.RowNumber);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update device in Google Sheet");
            throw;
        }
    }

    public async Task<int> SyncDevicesAsync(
        SheetProfile profile,
        List<DocumentedDevice> devices,
        CancellationToken ct = default)
    {
        // Get existing devices
        var existingDevices = await GetDevicesAsync(profile, ct).ConfigureAwait(false);
        // The MAC keys come from ParseRow, which already normalized them. Grouping before
        // ToDictionary keeps the topmost row when the sheet has duplicate MACs, where ToDictionary
        // alone would throw.
        var existingByMac = existingDevices
            .GroupBy(d => NormalizeMac(d.MacAddress))
            .ToDictionary(g => g.Key, g => g.First());

        var updatedCount = 0;
        var addedCount = 0;

        foreach (var device in devices)
        {
            var normalizedMac = NormalizeMac(device.MacAddress);

            // The lookup is not refreshed after an append, so two input devices sharing a MAC that
            // is not yet in the sheet are both appended.
            if (existingByMac.TryGetValue(normalizedMac, out var existing))
            {
                // Update existing
                device.RowNumber = existing.RowNumber;
                // Writes the found row number onto the caller's device object before the update.
                await UpdateDeviceAsync(profile, device, ct).ConfigureAwait(false);
                updatedCount++;
            }
            else
            {
                // Add new
                await AddDeviceAsync(profile, device, ct).ConfigureAwait(false);
                addedCount++;
            }
        }

        _logger.LogInformation("Synced devices: {Added} added, {Updated} updated", addedCount, updatedCount);
        // Returns added plus updated; sheet rows whose MAC is missing from the input list are left
        // untouched.
        return addedCount + updatedCount;
    }

    public async Task<DocumentedDevice?> FindByMacAsync(
        SheetProfile profile,
        string macAddress,
        CancellationToken ct = default)
    {
        var normalizedMac = NormalizeMac(macAddress);
        var devices = await GetDevicesAsync(profile, ct).ConfigureAwait(false);
        // Downloads and parses the whole sheet on every call and returns the first row whose
        // normalized MAC matches.
        return devices.FirstOrDefault(d => NormalizeMac(d.MacAddress) == normalizedMac);
    }

    #region Helper Methods

    private static int GetMaxMappedColumn(SheetProfile profile)
    {
        // Adding one turns the largest zero-based index into a column count; for example, a
        // highest index of 8 gives 9 columns, A through I. A negative index for an unmapped column
        // does not affect the maximum unless every column is unmapped.
        return new[]
        {
            profile.NameColumn,
            profile.MacAddressColumn,
            profile.IpAddressColumn,
            profile.DeviceTypeColumn,
            profile.LocationColumn,
            profile.NotesColumn,
            profile.LastSeenColumn,
            profile.VendorColumn,
            profile.ModelColumn
        }.Max() + 1;
    }

    private static bool IsRowEmpty(List<object> row)
    {
        // A cell counts as empty when it is null or its text is only whitespace.
        return row.Count == 0 || row.All(cell => cell == null || string.IsNullOrWhiteSpace(cell.ToString()));
    }

    private static DocumentedDevice? ParseRow(SheetProfile profile, List<object> row, int rowNumber)
    {
        // The MAC is the only required field, because it is the key used for sync and lookup.
        var mac = GetCellValue(row, profile.MacAddressColumn);
        if (string.IsNullOrWhiteSpace(mac))
            return null;

        return new DocumentedDevice
        {
            RowNumber = rowNumber,
            Name = GetCellValue(row, profile.NameColumn) ?? string.Empty,
            MacAddress = NormalizeMac(mac),
            IpAddress = GetCellValue(row, profile.IpAddressColumn) ?? string.Empty,
            DeviceType = GetCellValue(row, profile.DeviceTypeColumn),
            Location = GetCellValue(row, profile.LocationColumn),
            Notes = GetCellValue(row, profile.NotesColumn),
            Vendor = GetCellValue(row, profile.VendorColumn),
            Model = GetCellValue(row, profile.ModelColumn),
            LastSeen = ParseDateTime(GetCellValue(row, profile.LastSeenColumn))
        };
    }

    /// <summary>
    /// The Sheets API trims trailing empty cells, so a short row makes out-of-range indices read as
    /// null instead of throwing.
    /// </summary>
    private static string? GetCellValue(List<object> row, int columnIndex)
    {
        if (columnIndex < 0 || columnIndex >= row.Count)
            return null;

        return row[columnIndex]?.ToString();
    }

    private static DateTime? ParseDateTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Parsing uses the current culture, and text that does not parse becomes null instead of
        // failing the row.
        return DateTime.TryParse(value, out var result) ? result : null;
    }

    private List<object> CreateRow(SheetProfile profile, DocumentedDevice device)
    {
        var maxCol = GetMaxMappedColumn(profile);
        // Filling the list from an array gives it Count equal to maxCol, so the indexer in
        // SetCellValue can assign positions; an empty list with capacity alone would throw.
        var row = new List<object>(new object[maxCol]);

        // Initialize with empty strings
        for (var i = 0; i < maxCol; i++)
            row[i] = string.Empty;

        // Every unmapped position stays an empty string, so gaps between mapped columns are
        // written as blanks rather than null.
        SetCellValue(row, profile.NameColumn, device.Name);
        SetCellValue(row, profile.MacAddressColumn, device.MacAddress);
        SetCellValue(row, profile.IpAddressColumn, device.IpAddress);
        SetCellValue(row, profile.DeviceTypeColumn, device.DeviceType);
        SetCellValue(row, profile.LocationColumn, device.Location);
        SetCellValue(row, profile.NotesColumn, device.Notes);
        SetCellValue(row, profile.VendorColumn, device.Vendor);
        SetCellValue(row, profile.ModelColumn, device.Model);

        // When LastSeen is null its cell stays empty. The sortable 24-hour format is reparsed by
        // ParseDateTime on the next read.
        if (device.LastSeen.HasValue)
            SetCellValue(row, profile.LastSeenColumn, device.LastSeen.Value.ToString("yyyy-MM-dd HH:mm:ss"));

        return row;
    }

    private static void SetCellValue(List<object> row, int columnIndex, string? value)
    {
        // Negative or out-of-range indices are ignored, which lets unmapped columns pass through
        // harmlessly; a null value is written as an empty string.
        if (columnIndex >= 0 && columnIndex < row.Count)
            row[columnIndex] = value ?? string.Empty;
    }

    private static string NormalizeMac(string mac)
    {
        // Remove common separators and convert to consistent format
        var normalized = mac.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
        // Colon, dash and dot forms all reduce to 12 hex characters. For example,
        // "aa-bb-cc-dd-ee-ff" or "aabb.ccdd.eeff" becomes "AABBCCDDEEFF" and then
        // "AA:BB:CC:DD:EE:FF".
        if (normalized.Length == 12)
        {
            return string.Join(":",
                normalized.Substring(0, 2),
                normalized.Substring(2, 2),
                normalized.Substring(4, 2),
                normalized.Substring(6, 2),
                normalized.Substring(8, 2),
                normalized.Substring(10, 2));
        }
        // Any other length falls back to the original text in upper case, with its separators
        // kept, so such values only match values written in exactly the same form.
        return mac.ToUpperInvariant();
    }

    #endregion
}
