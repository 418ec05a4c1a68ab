/*
 * Keeps a per-vendor table of device model identifiers, such as thermostat and sensor codes, in a
 * repository and answers lookups against it. On startup a caller runs InitializeIfNeededAsync for
 * a vendor. If rows already exist, they are refreshed from a remote JSON file once they are more
 * than seven days old. If the table is empty, the remote file is tried first, and the hard-coded
 * lists below are inserted when that fails. Every download goes through UpdateDatabaseAsync, which
 * parses the JSON into entries and replaces the vendor's rows only when at least one entry is
 * valid. Most failures are logged and turned into null, false or a silent return rather than
 * thrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Services.Data;

namespace Perceptron.Services.Lookup;

/// <summary>
/// Service for looking up vendor-specific model identifiers from non-IEEE OUI vendors.
/// Uses community-maintained data with caching.
/// </summary>
public class VendorModelLookupService : IVendorModelLookupService, IDisposable
{
    /// <summary>
    /// Community data URLs for vendor model lookup.
    /// </summary>
    private static readonly Dictionary<string, string> VendorDataUrls = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ecobee"] = VendorDataBaseUrl + "/ecobee.json",
        ["nest"] = VendorDataBaseUrl + "/nest.json"
    };

    /// <summary>
    /// PERCEPTRON_VENDOR_DATA_URL points the downloads at another host (a local stand-in).
    /// </summary>
    private static string VendorDataBaseUrl =>
        Environment.GetEnvironmentVariable("PERCEPTRON_VENDOR_DATA_URL") ?? "https://vendor-data.example/Perceptron/data/vendor-models";

    /// <summary>
    /// Database update interval.
    /// </summary>
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromDays(7);

    /// <summary>
    /// Injected and never disposed here; the matching, counting and storage rules for vendor rows
    /// all live behind this interface.
    /// </summary>
    private readonly IVendorModelRepository _repository;
    private readonly ILogger<VendorModelLookupService> _logger;
    /// <summary>
    /// Created and owned by this instance, shared by every download, and released in Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Set once by Dispose(bool) so a second Dispose call does nothing.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Creates a new VendorModelLookupService.
    /// </summary>
    public VendorModelLookupService(
        IVendorModelRepository repository,
        ILogger<VendorModelLookupService> logger)
    {
        // Neither argument is checked for null, so a null repository only fails later, inside the
        // try blocks that turn it into a logged failure.
        _repository = repository;
        _logger = logger;

        // A 15-second timeout bounds each download; when it expires the call ends in a
        // TaskCanceledException, which UpdateDatabaseAsync catches and turns into false.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    /// <inheritdoc />
    public async Task<VendorModelEntry?> LookupModelAsync(
        string vendor,
        string modelIdentifier,
        CancellationToken cancellationToken = default)
    {
        // A blank vendor or identifier returns null without querying the repository, so callers
        // get the same null as for "no match".
        if (string.IsNullOrWhiteSpace(vendor) || string.IsNullOrWhiteSpace(modelIdentifier))
            return null;

        // Every exception, cancellation included, is logged at debug level and becomes null, so a
        // caller cannot tell a repository failure from a missing model.
        try
        {
            // How an identifier matches a stored row is decided entirely by the repository.
            var result = await _repository.FindMatchingModelAsync(vendor, modelIdentifier, cancellationToken)
                .ConfigureAwait(false);

            // Only hits are logged; a miss returns null quietly.
            if (result != null)
            {
                _logger.LogDebug("Found vendor model {Vendor}/{Model}: {Name}",
                    vendor, modelIdentifier, result.ModelName);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to lookup vendor model {Vendor}/{Model}", vendor, modelIdentifier);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<bool> ShouldUpdateAsync(string vendor, CancellationToken cancellationToken = default)
    {
        // Returns true when a refresh is due: no stored timestamp, an unparsable one, or one older
        // than seven days. For example, a timestamp eight days old gives 8 > 7 and true, while one
        // exactly seven days old is not greater and gives false.
        try
        {
            var timestamp = await _repository.GetLastUpdatedAsync(vendor, cancellationToken)
                .ConfigureAwait(false);

            // A vendor that has never been stamped always counts as due.
            if (string.IsNullOrEmpty(timestamp))
                return true;

            // A stored value that cannot be read as a date forces a refresh instead of failing.
            if (!DateTime.TryParse(timestamp, out var lastUpdated))
                return true;

            // A strict greater-than against UpdateInterval, so the boundary itself does not
            // trigger an update.
            return DateTime.UtcNow - lastUpdated > UpdateInterval;
        }
        catch (Exception ex)
        {
            // A repository error answers false, so a failing store never sets off a download.
            _logger.LogDebug(ex, "Failed to check update status for {Vendor}", vendor);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<bool> UpdateDatabaseAsync(string vendor, CancellationToken cancellationToken = default)
    {
        // The URL table ignores case, so "Nest" and "nest" both match; any other vendor returns
        // false without network access and leaves existing rows untouched.
        if (!VendorDataUrls.TryGetValue(vendor, out var url))
        {
            _logger.LogDebug("No remote data URL configured for vendor {Vendor}", vendor);
            return false;
        }

        // The catch blocks below run from specific to general, so HTTP and timeout failures get
        // their own log lines before the catch-all.
        try
        {
            _logger.LogInformation("Updating {Vendor} model database from {Url}", vendor, url);

            // The response is disposed when the method leaves this scope, on both success and
            // failure paths.
            using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);

            // A non-success status returns before anything is parsed or deleted, so the current
            // rows stay as they are.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to fetch {Vendor} models: {StatusCode}", vendor, response.StatusCode);
                return false;
            }

            // The whole body is read into one string before parsing.
            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Malformed JSON yields an empty list rather than an exception. A root that is not an
            // object, or a "models" value that is not an array, throws InvalidOperationException
            // instead, which lands in the general catch and gives false.
            var entries = ParseVendorModelJson(vendor, jsonContent);

            // This check comes before the delete so an empty or unusable download never wipes the
            // vendor's existing rows.
            if (entries.Count == 0)
            {
                _logger.LogWarning("No valid entries found in {Vendor} model data", vendor);
                return false;
            }

            // Delete existing and insert new
            await _repository.DeleteByVendorAsync(vendor, cancellationToken).ConfigureAwait(false);
            // Delete and insert are two separate calls, so if the insert throws after the delete
            // succeeded, the vendor is left with no rows and the general catch returns false.
            await _repository.BulkInsertAsync(entries, cancellationToken).ConfigureAwait(false);

            // The logged count is the number of parsed entries passed to BulkInsertAsync.
            _logger.LogInformation("Updated {Vendor} model database with {Count} entries", vendor, entries.Count);
            return true;
        }
        catch (HttpRequestException ex)
        {
            // Covers connection and protocol failures raised by GetAsync.
            _logger.LogWarning(ex, "HTTP error fetching {Vendor} model data", vendor);
            return false;
        }
        catch (TaskCanceledException)
        {
            _logger.LogDebug("Request timed out fetching {Vendor} model data", vendor);
            return false;
        }
        catch (Exception ex)
        {
            // Catches repository failures and the InvalidOperationException that parsing can raise
            // on a wrongly shaped document.
            _logger.LogWarning(ex, "Failed to update {Vendor} model database", vendor);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task InitializeIfNeededAsync(string vendor, CancellationToken cancellationToken = default)
    {
        // Never throws: every failure, including a failed built-in insert, is logged as a warning
        // and swallowed.
        try
        {
            // A non-zero count means the vendor was seeded before, from either the remote file or
            // the built-in list.
            var count = await _repository.GetCountAsync(vendor, cancellationToken).ConfigureAwait(false);

            if (count > 0)
            {
                // Database already populated, check if update is needed
                if (await ShouldUpdateAsync(vendor, cancellationToken).ConfigureAwait(false))
                {
                    _logger.LogInformation("{Vendor} model database has {Count} entries but needs update",
                        vendor, count);
                    // The result is ignored; a failed refresh leaves the old rows in place because
                    // UpdateDatabaseAsync deletes only after a successful parse.
                    await UpdateDatabaseAsync(vendor, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    _logger.LogDebug("{Vendor} model database already initialized with {Count} entries",
                        vendor, count);
                }
                // Returns here so the remote-then-built-in seeding below runs only for an empty
                // table.
                return;
            }

            // Try to fetch from remote
            if (await UpdateDatabaseAsync(vendor, cancellationToken).ConfigureAwait(false))
                return;

            // If remote fetch failed, insert built-in data
            var builtInEntries = GetBuiltInEntries(vendor);
            // Vendors without a built-in list get an empty list, so nothing is inserted and the
            // table stays empty until a later download succeeds.
            if (builtInEntries.Count > 0)
            {
                // No delete comes first; this step is reached only when the count was zero. The
                // entries carry the current time as LastUpdated.
                await _repository.BulkInsertAsync(builtInEntries, cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("Initialized {Vendor} model database with {Count} built-in entries",
                    vendor, builtInEntries.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to initialize {Vendor} model database", vendor);
        }
    }

    /// <inheritdoc />
    public Task<int> GetCountAsync(string vendor, CancellationToken cancellationToken = default)
    {
        // Passes straight through with no try/catch, so unlike the other public methods,
        // repository exceptions reach the caller.
        return _repository.GetCountAsync(vendor, cancellationToken);
    }

    /// <summary>
    /// Expects a root object with a "models" array of objects. It returns only the entries that
    /// parse, possibly none, and stamps all of them with one shared round-trip ("o") UTC timestamp.
    /// </summary>
    private List<VendorModelEntry> ParseVendorModelJson(string vendor, string json)
    {
        var entries = new List<VendorModelEntry>();
        // Taken once before the loop, so every entry from one download carries an identical
        // LastUpdated value.
        var timestamp = DateTime.UtcNow.ToString("o");

        try
        {
            // The JsonDocument is disposed at the end of the try block; the entries hold only
            // strings copied out of it.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing "models" property is treated like bad JSON: a warning and an empty list.
            if (!root.TryGetProperty("models", out var models))
            {
                _logger.LogWarning("Invalid {Vendor} JSON: missing 'models' array", vendor);
                return entries;
            }

            // A "models" value that is not an array throws InvalidOperationException here, which
            // is not caught in this method.
            foreach (var model in models.EnumerateArray())
            {
                // Bad elements are dropped one at a time, so one malformed model does not discard
                // the rest.
                var entry = ParseModelEntry(vendor, model, timestamp);
                if (entry != null)
                    entries.Add(entry);
            }
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse {Vendor} model JSON", vendor);
        }

        return entries;
    }

    /// <summary>
    /// Returns null for any element without a usable "id". Any other exception from reading this
    /// element also drops just the element. For example, {"id":"X1"} becomes ModelName "X1" with
    /// DeviceType, Notes and IsDiscontinued all null.
    /// </summary>
    private VendorModelEntry? ParseModelEntry(string vendor, JsonElement model, string timestamp)
    {
        try
        {
            // "id" is the only required field.
            if (!model.TryGetProperty("id", out var idElement))
                return null;

            // GetString returns null for a JSON null and throws for a number or object, which the
            // catch turns into null.
            var modelId = idElement.GetString();
            if (string.IsNullOrEmpty(modelId))
                return null;

            // A missing or null "name" gives null, which the fallback below replaces with the
            // identifier.
            var name = model.TryGetProperty("name", out var nameElement)
                ? nameElement.GetString()
                : null;

            // Default name to model ID if not provided
            if (string.IsNullOrEmpty(name))
                name = modelId;

            // "type" and "notes" stay null when absent, with no defaults.
            var type = model.TryGetProperty("type", out var typeElement)
                ? typeElement.GetString()
                : null;

            var notes = model.TryGetProperty("notes", out var notesElement)
                ? notesElement.GetString()
                : null;

            // Absent means null, not false. A present but non-boolean value, such as the string
            // "true" or a JSON null, makes GetBoolean throw, and the whole entry is dropped.
            bool? discontinued = model.TryGetProperty("discontinued", out var discEl)
                ? discEl.GetBoolean()
                : null;

            return new VendorModelEntry
            {
                Vendor = vendor,
                ModelIdentifier = modelId,
                ModelName = name,
                DeviceType = type,
                Notes = notes,
                IsDiscontinued = discontinued,
                LastUpdated = timestamp
            };
        }
        catch (Exception ex)
        {
            // Logged at debug level only, so skipped entries show up in the warning log only when
            // none at all survive.
            _logger.LogDebug(ex, "Failed to parse model entry for {Vendor}", vendor);
            return null;
        }
    }

    /// <summary>
    /// Built-in fallback data for vendors when remote fetch is unavailable.
    /// </summary>
    private static List<VendorModelEntry> GetBuiltInEntries(string vendor)
    {
        // Built-in rows are stamped with the current time, just like downloaded ones.
        var timestamp = DateTime.UtcNow.ToString("o");

        // Lower-casing matches vendors case-insensitively, the same way the URL dictionary does.
        // Anything other than ecobee or nest gets an empty list.
        return vendor.ToLowerInvariant() switch
        {
            "ecobee" => GetBuiltInEcobeeEntries(timestamp),
            "nest" => GetBuiltInNestEntries(timestamp),
            _ => new List<VendorModelEntry>()
        };
    }

    /// <summary>
    /// Several identifiers share one ModelName, for example EB-STATE4, EB-STATE4-01 and
    /// EB-STATE4-02 are all "ecobee4", so a lookup by any listed identifier returns the same name.
    /// IsDiscontinued is set only on discontinued models and left null elsewhere.
    /// </summary>
    private static List<VendorModelEntry> GetBuiltInEcobeeEntries(string timestamp)
    {
        return new List<VendorModelEntry>
        {
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "ECB601", ModelName = "ecobee Smart Thermostat Lite", DeviceType = "Thermostat", Notes = "Alternative model code format", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE6P", ModelName = "ecobee Smart Thermostat Premium", DeviceType = "Thermostat", Notes = "Serial prefix: 53", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE6L", ModelName = "ecobee Smart Thermostat Enhanced", DeviceType = "Thermostat", Notes = "Serial prefix: 42", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE6", ModelName = "ecobee Smart Thermostat Lite", DeviceType = "Thermostat", Notes = "Serial prefix: 44", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE6P-01", ModelName = "ecobee Smart Thermostat Premium", DeviceType = "Thermostat", Notes = "Serial prefix: 53", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE6L-01", ModelName = "ecobee Smart Thermostat Enhanced", DeviceType = "Thermostat", Notes = "Serial prefix: 42", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE6-01", ModelName = "ecobee Smart Thermostat Lite", DeviceType = "Thermostat", Notes = "Serial prefix: 44", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE6ICR-01", ModelName = "ecobee Smart Thermostat Premium (Carrier)", DeviceType = "Thermostat", Notes = "OEM Carrier variant", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE6IBR-01", ModelName = "ecobee Smart Thermostat Premium (Bryant)", DeviceType = "Thermostat", Notes = "OEM Bryant variant", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE5", ModelName = "ecobee SmartThermostat with voice control", DeviceType = "Thermostat", Notes = "Serial prefix: 52", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE5-01", ModelName = "ecobee SmartThermostat with voice control", DeviceType = "Thermostat", Notes = "Serial prefix: 52", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE5-02", ModelName = "ecobee SmartThermostat with voice control", DeviceType = "Thermostat", Notes = "Serial prefix: 52", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE4", ModelName = "ecobee4", DeviceType = "Thermostat", Notes = "Serial prefix: 51", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE4-01", ModelName = "ecobee4", DeviceType = "Thermostat", Notes = "Serial prefix: 51", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE4-02", ModelName = "ecobee4", DeviceType = "Thermostat", Notes = "Serial prefix: 51", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE3LT", ModelName = "ecobee3 lite", DeviceType = "Thermostat", Notes = "Serial prefix: 41", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE3LT-01", ModelName = "ecobee3 lite", DeviceType = "Thermostat", Notes = "Serial prefix: 41", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE3LT-02", ModelName = "ecobee3 lite", DeviceType = "Thermostat", Notes = "Serial prefix: 41", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE3LTIBR-01", ModelName = "ecobee3 lite (Bryant)", DeviceType = "Thermostat", Notes = "OEM Bryant variant", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE3LTICR-01", ModelName = "ecobee3 lite (Carrier)", DeviceType = "Thermostat", Notes = "OEM Carrier variant", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE3", ModelName = "ecobee3", DeviceType = "Thermostat", Notes = "Serial prefix: 31", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE3-01", ModelName = "ecobee3", DeviceType = "Thermostat", Notes = "Serial prefix: 31", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-STATE3-02", ModelName = "ecobee3", DeviceType = "Thermostat", Notes = "Serial prefix: 31", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-SMARTSI-01", ModelName = "ecobee Smart Si", DeviceType = "Thermostat", IsDiscontinued = true, LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-EMS-01", ModelName = "ecobee EMS", DeviceType = "Thermostat", IsDiscontinued = true, Notes = "Commercial model", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-EMSSI-01", ModelName = "ecobee EMS Si", DeviceType = "Thermostat", IsDiscontinued = true, Notes = "Commercial model", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-RSE3PK2-01", ModelName = "ecobee SmartSensor", DeviceType = "Sensor", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "ecobee", ModelIdentifier = "EB-RSHM2PK-01", ModelName = "ecobee SmartSensor for doors and windows", DeviceType = "Sensor", LastUpdated = timestamp },
        };
    }

    /// <summary>
    /// Same layout as the ecobee list, grouped into thermostats, sensors and smoke detectors.
    /// IsDiscontinued is true on the discontinued models and null on the rest, never false.
    /// </summary>
    private static List<VendorModelEntry> GetBuiltInNestEntries(string timestamp)
    {
        return new List<VendorModelEntry>
        {
            // Nest Learning Thermostats
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "T100577", ModelName = "Nest Learning Thermostat (1st Gen)", DeviceType = "Thermostat", IsDiscontinued = true, Notes = "Original Nest thermostat, US only", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "T200577", ModelName = "Nest Learning Thermostat (2nd Gen)", DeviceType = "Thermostat", IsDiscontinued = true, Notes = "US variant", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "T200477", ModelName = "Nest Learning Thermostat (2nd Gen)", DeviceType = "Thermostat", IsDiscontinued = true, Notes = "European variant", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "T3007ES", ModelName = "Nest Learning Thermostat (3rd Gen)", DeviceType = "Thermostat", Notes = "Stainless Steel finish", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "T3008US", ModelName = "Nest Learning Thermostat (3rd Gen)", DeviceType = "Thermostat", Notes = "White finish", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "T3017US", ModelName = "Nest Learning Thermostat (3rd Gen)", DeviceType = "Thermostat", Notes = "Copper finish", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "T3018US", ModelName = "Nest Learning Thermostat (3rd Gen)", DeviceType = "Thermostat", Notes = "Brass finish", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "T3019US", ModelName = "Nest Learning Thermostat (3rd Gen)", DeviceType = "Thermostat", Notes = "Black finish", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "T4000ES", ModelName = "Nest Thermostat E", DeviceType = "Thermostat", Notes = "Budget model with frosted display", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "T4001ES", ModelName = "Nest Thermostat E", DeviceType = "Thermostat", Notes = "European variant", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "GA01334-US", ModelName = "Nest Thermostat (2020)", DeviceType = "Thermostat", Notes = "Snow (white) color", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "GA02081-US", ModelName = "Nest Thermostat (2020)", DeviceType = "Thermostat", Notes = "Charcoal color", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "GA02082-US", ModelName = "Nest Thermostat (2020)", DeviceType = "Thermostat", Notes = "Sand color", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "GA02083-US", ModelName = "Nest Thermostat (2020)", DeviceType = "Thermostat", Notes = "Fog color", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "GA03695-US", ModelName = "Nest Learning Thermostat (4th Gen)", DeviceType = "Thermostat", Notes = "Polished Silver", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "GA03696-US", ModelName = "Nest Learning Thermostat (4th Gen)", DeviceType = "Thermostat", Notes = "Polished Obsidian", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "GA03697-US", ModelName = "Nest Learning Thermostat (4th Gen)", DeviceType = "Thermostat", Notes = "Polished Gold", LastUpdated = timestamp },

            // Nest Sensors
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "T5000SF", ModelName = "Nest Temperature Sensor", DeviceType = "Sensor", Notes = "Remote temperature sensor", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "T5001SF", ModelName = "Nest Temperature Sensor", DeviceType = "Sensor", Notes = "Multi-pack variant", LastUpdated = timestamp },

            // Nest Protect
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "05A", ModelName = "Nest Protect (1st Gen, Wired)", DeviceType = "Smoke Detector", IsDiscontinued = true, Notes = "US wired version", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "06A", ModelName = "Nest Protect (1st Gen, Wired)", DeviceType = "Smoke Detector", IsDiscontinued = true, Notes = "UK/EU wired version", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "06B", ModelName = "Nest Protect (1st Gen, Battery)", DeviceType = "Smoke Detector", IsDiscontinued = true, Notes = "Battery version", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "06C", ModelName = "Nest Protect (2nd Gen, Wired)", DeviceType = "Smoke Detector", Notes = "Wired version", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "06D", ModelName = "Nest Protect (2nd Gen, Battery)", DeviceType = "Smoke Detector", Notes = "Battery version", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "S3000BWES", ModelName = "Nest Protect (2nd Gen, Battery)", DeviceType = "Smoke Detector", Notes = "Battery, white", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "S3003LWES", ModelName = "Nest Protect (2nd Gen, Wired)", DeviceType = "Smoke Detector", Notes = "Wired, white", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "S3000BWGB", ModelName = "Nest Protect (2nd Gen, Battery)", DeviceType = "Smoke Detector", Notes = "Battery, UK variant", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "S3003LWGB", ModelName = "Nest Protect (2nd Gen, Wired)", DeviceType = "Smoke Detector", Notes = "Wired, UK variant", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "GA01242-US", ModelName = "Nest Protect (2nd Gen, Battery)", DeviceType = "Smoke Detector", Notes = "Battery version", LastUpdated = timestamp },
            new VendorModelEntry { Vendor = "nest", ModelIdentifier = "GA00445-US", ModelName = "Nest Protect (2nd Gen, Wired)", DeviceType = "Smoke Detector", Notes = "Wired version", LastUpdated = timestamp },
        };
    }

    /// <summary>
    /// Releases the owned HttpClient. Public methods do not check _disposed, so a later download
    /// fails inside GetAsync, and UpdateDatabaseAsync's catch-all turns that into false.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The disposing flag is false only on a finalizer path, where the managed HttpClient must not
    /// be touched.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Repeated calls return here, so the client is disposed at most once.
        if (_disposed)
            return;

        if (disposing)
        {
            // Only the HttpClient belongs to this instance; the repository and logger came from
            // the caller and are left alone.
            _httpClient.Dispose();
        }

        // Set on both paths so a later call is a no-op either way.
        _disposed = true;
    }
}
