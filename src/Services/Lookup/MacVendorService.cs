/*
 * Maps MAC addresses to vendor names using a prefix table that is loaded when the service is
 * constructed. It prefers a JSON file in the local application data folder and falls back to a CSV
 * resource embedded in the assembly. Both loaders normalize each prefix by stripping separators
 * and uppercasing it, and both keep the first vendor seen for a repeated prefix. A lookup
 * normalizes its input the same way, tries 9-, 7- and then 6-character prefixes, and memoizes the
 * answer per address. ReloadDatabase clears both the table and the memo before loading again.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Lookup;

/// <summary>
/// IEEE OUI database lookup for MAC address vendor identification using embedded CSV or downloaded database.
/// </summary>
public class MacVendorService : IMacVendorService
{
    private readonly ILogger<MacVendorService> _logger;
    /// <summary>
    /// Keys are normalized prefixes of at least six characters. Only the load methods write to this
    /// table, and lookups only read it.
    /// </summary>
    private readonly Dictionary<string, string> _ouiDatabase = [];
    /// <summary>
    /// Memo keyed by the whole normalized address, not by its prefix, so each distinct address gets
    /// its own entry. Empty results for unknown vendors are cached as well.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _cache = [];
    private readonly string _downloadedDatabasePath;

    public MacVendorService(ILogger<MacVendorService> logger)
    {
        _logger = logger;
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // This path is checked on every load. If the file holds usable records, the embedded CSV
        // is not read at all.
        _downloadedDatabasePath = Path.Combine(localAppData, "Perceptron", "mac_vendor_database.json");
        LoadDatabase();
    }

    /// <summary>
    /// Reloads the vendor database from the updated source (e.g., after a download).
    /// </summary>
    public void ReloadDatabase()
    {
        _ouiDatabase.Clear();
        // The memo must be cleared along with the table, or earlier answers, including cached
        // misses, would survive the reload.
        _cache.Clear();
        LoadDatabase();
    }

    private void LoadDatabase()
    {
        // Try downloaded database first
        if (TryLoadDownloadedDatabase())
        {
            return;
        }

        // Fall back to embedded database
        LoadEmbeddedDatabase();
    }

    private bool TryLoadDownloadedDatabase()
    {
        try
        {
            if (!File.Exists(_downloadedDatabasePath))
            {
                return false;
            }

            _logger.LogDebug("Loading downloaded MAC vendor database from {Path}", _downloadedDatabasePath);

            var json = File.ReadAllText(_downloadedDatabasePath);
            var records =
                JsonSerializer.Deserialize(json, PerceptronJsonContext.Default.ListMacVendorRecord);
            // A null or empty list counts as a failure, so the embedded data is used instead.
            if (records == null || records.Count == 0)
            {
                return false;
            }

            foreach (var record in records)
            {
                if (string.IsNullOrEmpty(record.MacPrefix) || string.IsNullOrEmpty(record.VendorName))
                {
                    continue;
                }

                var normalized = NormalizeMac(record.MacPrefix);
                // Prefixes shorter than six characters after normalization are dropped, because
                // GetVendor never looks up anything shorter.
                if (normalized.Length >= 6)
                {
                    // TryAdd keeps the first record for a repeated prefix and ignores later ones.
                    _ouiDatabase.TryAdd(normalized, record.VendorName);
                }
            }

            _logger.LogInformation("MAC vendor database loaded from downloaded file: {Count} entries",
                _ouiDatabase.Count);
            // This returns true even if every record was skipped, so the embedded CSV is not tried
            // and the table may stay empty.
            return true;
        }
        catch (Exception ex)
        {
            // Entries added before the exception stay in the table. The CSV rows are then added by
            // TryAdd and do not overwrite them.
            _logger.LogWarning(ex, "Failed to load downloaded MAC vendor database, falling back to embedded");
            return false;
        }
    }

    private void LoadEmbeddedDatabase()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Look for any embedded resource ending with mac_vendor_database.csv
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("mac_vendor_database.csv", StringComparison.OrdinalIgnoreCase));

            if (resourceName == null)
            {
                // All resource names are logged so a misnamed or missing resource can be
                // diagnosed.
                var allResources = string.Join(", ", assembly.GetManifestResourceNames());
                _logger.LogWarning("MAC vendor CSV not found. Available resources: {Resources}", allResources);
                return;
            }

            _logger.LogDebug("Found MAC vendor resource: {ResourceName}", resourceName);

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                _logger.LogWarning("Could not open MAC vendor resource stream");
                return;
            }

            using var reader = new StreamReader(stream);
            ParseCsvDatabase(reader);

            _logger.LogInformation("MAC vendor database loaded with {Count} entries", _ouiDatabase.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load embedded OUI database");
        }
    }

    /// <summary>
    /// The first line is treated as a header and discarded. A row that throws is skipped without
    /// ending the load.
    /// </summary>
    private void ParseCsvDatabase(StreamReader reader)
    {
        // Skip header line
        reader.ReadLine();

        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                var (oui, vendor) = ParseCsvLine(line);
                if (string.IsNullOrEmpty(oui) || string.IsNullOrEmpty(vendor))
                {
                    continue;
                }

                // Normalize MAC address for lookup
                var normalizedOui = NormalizeMac(oui);
                if (normalizedOui.Length >= 6)
                {
                    _ouiDatabase.TryAdd(normalizedOui, vendor);
                }
            }
            catch
            {
                // Silently skip malformed lines
            }
        }
    }

    /// <summary>
    /// Reads only the first two fields. A quoted field runs to the next quote, so commas inside it
    /// are kept. Example: "\"00:1A:2B\",\"Acme, Inc.\",x" gives ("00:1A:2B", "Acme, Inc."), and
    /// "001A2B,Acme" gives ("001A2B", "Acme").
    /// </summary>
    private static (string, string) ParseCsvLine(string line)
    {
        string oui = "";
        string vendor = "";
        var pos = 0;
        var i = 0;

        while (pos < line.Length && i < 2)
        {
            if (line[pos] == '"')
            {
                pos++;
                var endQuote = line.IndexOf('"', pos);
                if (endQuote == -1)
                {
                    // An unclosed quote takes the rest of the line as the value.
                    endQuote = line.Length;
                }

                var value = line.Substring(pos, endQuote - pos);
                if (i == 0)
                {
                    oui = value;
                }
                else if (i == 1)
                {
                    vendor = value;
                }

                // Steps past the closing quote and then past the comma that follows it, if there
                // is one.
                pos = endQuote + 1;
                if (pos < line.Length && line[pos] == ',')
                {
                    pos++;
                }
            }
            else
            {
                var nextComma = line.IndexOf(',', pos);
                if (nextComma == -1)
                {
                    nextComma = line.Length;
                }

                var value = line.Substring(pos, nextComma - pos);
                if (i == 0)
                {
                    oui = value;
                }
                else if (i == 1)
                {
                    vendor = value;
                }

                // After the last field, pos moves past the line length and the loop stops.
                pos = nextComma + 1;
            }

            i++;
        }

        return (oui, vendor);
    }

    public string GetVendor(string macAddress)
    {
        if (string.IsNullOrWhiteSpace(macAddress))
        {
            return "";
        }

        try
        {
            var normalized = NormalizeMac(macAddress);
            if (normalized.Length < 6)
            {
                return "";
            }

            // Example: "00:1A:2B:3C:4D:5E" normalizes to "001A2B3C4D5E". The lookup tries
            // "001A2B3C4", then "001A2B3", then "001A2B", and returns the first match found.
            return _cache.GetOrAdd(normalized, mac =>
            {
                // IEEE uses different prefix sizes:
                // - 6 chars (3 bytes): Standard OUI
                // - 7 chars (3.5 bytes): Extended OUI
                // - 9 chars (4.5 bytes): Larger allocation

                if (mac.Length >= 9)
                {
                    var oui9 = mac[..9];
                    if (_ouiDatabase.TryGetValue(oui9, out var vendor9))
                    {
                        return vendor9;
                    }
                }

                if (mac.Length >= 7)
                {
                    var oui7 = mac[..7];
                    if (_ouiDatabase.TryGetValue(oui7, out var vendor7))
                    {
                        return vendor7;
                    }
                }

                // Length is at least six here because shorter input was rejected above.
                var oui6 = mac[..6];
                if (_ouiDatabase.TryGetValue(oui6, out var vendor6))
                {
                    return vendor6;
                }

                return "";
            });
        }
        catch (Exception ex)
        {
            // An exception counts as an unknown vendor. Nothing is added to the memo, so the next
            // call retries the lookup.
            _logger.LogTrace(ex, "Error looking up vendor for MAC {Mac}", macAddress);
            return "";
        }
    }

    public string GetVendor(PhysicalAddress macAddress)
    {
        if (macAddress == null)
        {
            return "";
        }

        // PhysicalAddress.ToString() does not include separators - returns format like "00065B99C33E"
        return GetVendor(macAddress.ToString());
    }

    /// <summary>
    /// Strips colons, hyphens, dots, parentheses and spaces, so "00-1a-2b" and "001a.2b" both
    /// become "001A2B". Any other characters stay in the string and shift the prefix.
    /// </summary>
    private static string NormalizeMac(string mac)
    {
        // Remove common separators and convert to uppercase
        return mac.Replace(":", "")
            .Replace("-", "")
            .Replace(".", "")
            .Replace("(", "")
            .Replace(")", "")
            .Replace(" ", "")
            .ToUpperInvariant()
            .Trim();
    }
}
