using System.Text.Json;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Lookup;

/// <summary>
/// Checks and downloads the IEEE MAC address registry (CSV: Registry, Assignment, Organization Name,
/// Organization Address) and writes it as the JSON database MacVendorService loads. The dates and the
/// record count are kept beside it in mac_vendor_update.json.
/// </summary>
public class MacVendorUpdateService : IMacVendorUpdateService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<MacVendorUpdateService> _logger;
    private readonly string _databasePath;
    private readonly string _infoPath;

    // PERCEPTRON_MAC_VENDOR_URL points the check and download at another host (a local stand-in).
    private readonly string _registryUrl =
        Environment.GetEnvironmentVariable("PERCEPTRON_MAC_VENDOR_URL") ?? "https://standards-oui.ieee.org/oui/oui.csv";

    public MacVendorUpdateService(HttpClient httpClient, ILogger<MacVendorUpdateService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Perceptron");
        _databasePath = Path.Combine(folder, "mac_vendor_database.json");
        _infoPath = Path.Combine(folder, "mac_vendor_update.json");
    }

    public Task<MacVendorDatabaseInfo> GetDatabaseInfoAsync()
    {
        try
        {
            if (File.Exists(_infoPath))
            {
                var info = JsonSerializer.Deserialize(File.ReadAllText(_infoPath), PerceptronJsonContext.Default.MacVendorDatabaseInfo);
                if (info != null)
                {
                    return Task.FromResult(info);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to read MAC vendor update info");
        }

        return Task.FromResult(new MacVendorDatabaseInfo(null, null, null, 0));
    }

    /// <summary>
    /// Reads only the response headers. An update is available when nothing was downloaded yet or the
    /// registry changed after the last download. A failed check is not recorded, so it can be retried.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(bool forceCheck = false)
    {
        var info = await GetDatabaseInfoAsync().ConfigureAwait(false);
        if (!forceCheck && info.LastChecked?.ToLocalTime().Date == DateTime.Now.Date)
        {
            return UpdateCheckResult.AlreadyCheckedToday;
        }

        try
        {
            using var response = await _httpClient.GetAsync(_registryUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("MAC vendor registry check returned {StatusCode}", response.StatusCode);
                return UpdateCheckResult.CheckFailed;
            }

            var remoteLastModified = response.Content.Headers.LastModified?.UtcDateTime;
            Save(info with { LastChecked = DateTime.UtcNow, RemoteLastModified = remoteLastModified });
            return info.LastDownloaded == null || remoteLastModified > info.LastDownloaded
                ? UpdateCheckResult.UpdateAvailable
                : UpdateCheckResult.UpToDate;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check the MAC vendor registry");
            return UpdateCheckResult.CheckFailed;
        }
    }

    /// <summary>
    /// Downloads the registry and replaces the JSON database; the caller then reloads MacVendorService.
    /// A download without records leaves the current database in place.
    /// </summary>
    public async Task<UpdateDownloadResult> DownloadUpdateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _httpClient.GetAsync(_registryUrl, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new UpdateDownloadResult(false, $"Server returned {(int)response.StatusCode}");
            }

            var records = new List<MacVendorRecord>();
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
            await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false); // header
            while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            {
                var fields = SplitCsvLine(line);
                if (fields.Count >= 3 && fields[1].Length >= 6 && !string.IsNullOrWhiteSpace(fields[2]))
                {
                    records.Add(new MacVendorRecord { MacPrefix = fields[1].Trim(), VendorName = fields[2].Trim() });
                }
            }

            if (records.Count == 0)
            {
                return new UpdateDownloadResult(false, "The registry holds no records");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
            await File.WriteAllTextAsync(_databasePath, JsonSerializer.Serialize(records, PerceptronJsonContext.Default.ListMacVendorRecord), cancellationToken).ConfigureAwait(false);

            var info = await GetDatabaseInfoAsync().ConfigureAwait(false);
            var now = DateTime.UtcNow;
            Save(info with
            {
                LastChecked = now,
                LastDownloaded = now,
                RemoteLastModified = response.Content.Headers.LastModified?.UtcDateTime ?? info.RemoteLastModified,
                RecordCount = records.Count
            });
            _logger.LogInformation("MAC vendor database downloaded: {Count} records", records.Count);
            return new UpdateDownloadResult(true, null, records.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to download the MAC vendor registry");
            return new UpdateDownloadResult(false, ex.Message);
        }
    }

    private void Save(MacVendorDatabaseInfo info)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_infoPath)!);
        File.WriteAllText(_infoPath, JsonSerializer.Serialize(info, PerceptronJsonContext.Default.MacVendorDatabaseInfo));
    }

    /// <summary>
    /// Splits one CSV line; quoted fields may hold commas and doubled quotes.
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var field = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
            {
                field.Append('"');
                i++;
            }
            else if (c == '"')
            {
                quoted = !quoted;
            }
            else if (c == ',' && !quoted)
            {
                fields.Add(field.ToString());
                field.Clear();
            }
            else
            {
                field.Append(c);
            }
        }

        fields.Add(field.ToString());
        return fields;
    }
}
