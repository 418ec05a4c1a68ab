using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Services.Data;

namespace Perceptron.Services.Lookup;

/// <summary>
/// Service for looking up Apple device models.
/// First checks the local database, falls back to AppleDB.dev API.
/// </summary>
public class AppleDeviceLookupService : IAppleDeviceLookupService, IDisposable
{
    private readonly IAppleDeviceRepository _repository;
    private readonly ILogger<AppleDeviceLookupService> _logger;
    private readonly HttpClient _httpClient;
    private bool _disposed;

    // PERCEPTRON_APPLEDB_URL points the lookups at another host (a local stand-in).
    private readonly string AppleDbApiUrl = Environment.GetEnvironmentVariable("PERCEPTRON_APPLEDB_URL") ?? "https://api.appledb.dev/device";

    // Rate limiting - at most 10 calls per minute
    private readonly SemaphoreSlim _apiLimiter = new(1, 1);
    private readonly Queue<DateTime> _apiCallTimes = new();
    private const int MaxApiCallsPerMinute = 10;

    public AppleDeviceLookupService(IAppleDeviceRepository repository, ILogger<AppleDeviceLookupService> logger)
    {
        _repository = repository;
        _logger = logger;

        // This instance owns the client and disposes it. The timeout bounds each API request to 10
        // s.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
    }

    /// <summary>
    /// Looks up an Apple device by model identifier.
    /// Checks local database first, then falls back to API.
    /// </summary>
    public async Task<AppleDeviceEntry?> LookupModelAsync(string modelIdentifier, CancellationToken cancellationToken = default)
    {
        // Null or blank input returns null without querying the store or the API.
        if (string.IsNullOrWhiteSpace(modelIdentifier))
        {
            return null;
        }

        try
        {
            // First, check local database
            var localResult = await _repository.GetByModelIdentifierAsync(modelIdentifier, cancellationToken).ConfigureAwait(false);
            // A local hit returns without touching the rate limiter.
            if (localResult != null)
            {
                _logger.LogDebug("Found Apple device {Model} in local database: {Name}",
                    modelIdentifier, localResult.DeviceName);
                return localResult;
            }

            // Not in database - try API
            var apiResult = await LookupFromApiAsync(modelIdentifier, cancellationToken).ConfigureAwait(false);
            // Only successful API results are cached. A miss is not remembered, so each lookup of
            // an unknown identifier uses another API slot.
            if (apiResult != null)
            {
                // Save to database for future lookups
                await _repository.InsertOrUpdateAsync(apiResult, cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("Cached new Apple device from API: {Model} = {Name}",
                    modelIdentifier, apiResult.DeviceName);
            }

            return apiResult;
        }
        catch (Exception ex)
        {
            // Store failures also end here. If caching fails after a successful API fetch, the
            // fetched entry is discarded and null is returned.
            _logger.LogDebug(ex, "Failed to lookup Apple device {Model}", modelIdentifier);
            return null;
        }
    }

    /// <summary>
    /// Extracts a valid Apple model identifier from mDNS properties.
    /// Validates that the extracted value is a real model identifier (e.g., iPhone6,2).
    /// </summary>
    public string? ExtractModelIdentifier(IReadOnlyDictionary<string, string> properties)
    {
        // Keys are tried in the order model, md, am. The first value that passes validation wins,
        // so an invalid "model" value falls through to "md".
        if (properties == null || properties.Count == 0)
        {
            return null;
        }

        // The "model" key from AirPlay is the best source for Apple device model identifiers
        if (properties.TryGetValue("model", out var model) && IsValidAppleModelIdentifier(model))
        {
            _logger.LogDebug("Extracted Apple model from 'model' key: {Model}", model);
            return model;
        }

        // Check "md" key (used by Google Cast too, but could contain Apple identifiers)
        if (properties.TryGetValue("md", out var md) && IsValidAppleModelIdentifier(md))
        {
            _logger.LogDebug("Extracted Apple model from 'md' key: {Model}", md);
            return md;
        }

        // Check "am" key for AirPort
        if (properties.TryGetValue("am", out var am) && IsValidAppleModelIdentifier(am))
        {
            _logger.LogDebug("Extracted Apple model from 'am' key: {Model}", am);
            return am;
        }

        return null;
    }

    /// <summary>
    /// Validates that a string is an Apple model identifier.
    /// Apple model identifiers have format: Letter(s) + digits + comma + digit(s)
    /// Examples: iPhone6,2, MacBookPro14,1
    /// </summary>
    private static bool IsValidAppleModelIdentifier(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        // Must contain a comma
        var commaIndex = value.IndexOf(',');
        // Rejects a missing comma (-1), a leading comma and a trailing comma. This also keeps the
        // index checks below in range.
        if (commaIndex <= 0 || commaIndex >= value.Length - 1)
            return false;

        // There must be a digit right after comma
        if (!char.IsDigit(value[commaIndex + 1]))
            return false;

        // There must be a digit before comma
        if (!char.IsDigit(value[commaIndex - 1]))
            return false;

        // Must start with a letter
        if (!char.IsLetter(value[0]))
            return false;

        // Only the first character and the characters on each side of the comma are checked.
        // "MacBookPro14,1" passes and "Mac,1" fails.
        return true;
    }

    /// <summary>
    /// Checks if a vendor name indicates an Apple device.
    /// </summary>
    public bool IsAppleVendor(string? vendorName)
    {
        if (string.IsNullOrEmpty(vendorName))
            return false;

        var lowerVendor = vendorName.ToLowerInvariant();
        return lowerVendor.Contains("apple") || lowerVendor.Contains("beats");
    }

    /// <summary>
    /// Looks up device info from AppleDB.dev API.
    /// </summary>
    private async Task<AppleDeviceEntry?> LookupFromApiAsync(string modelIdentifier, CancellationToken cancellationToken)
    {
        try
        {
            // Rate limiting
            await WaitForApiSlotAsync(cancellationToken).ConfigureAwait(false);

            // The identifier is escaped, so "iPhone6,2" is sent as "iPhone6%2C2.json".
            var url = $"{AppleDbApiUrl}/{Uri.EscapeDataString(modelIdentifier)}.json";
            _logger.LogDebug("Fetching Apple device from API: {Url}", url);

            using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("API returned {StatusCode} for {Model}", response.StatusCode, modelIdentifier);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return ParseApiResponse(json, modelIdentifier);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogDebug(ex, "HTTP error fetching Apple device {Model} from API", modelIdentifier);
            return null;
        }
        catch (TaskCanceledException)
        {
            _logger.LogDebug("API request timed out for {Model}", modelIdentifier);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to fetch Apple device {Model} from API", modelIdentifier);
            return null;
        }
    }

    /// <summary>
    /// Parses AppleDB.dev API response.
    /// </summary>
    private AppleDeviceEntry? ParseApiResponse(string json, string modelIdentifier)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Extract basic info (using minimal fields)
            string? name = null;
            string? type = null;
            int? releaseYear = null;

            if (root.TryGetProperty("name", out var nameElement))
            {
                name = nameElement.GetString();
            }

            if (root.TryGetProperty("type", out var typeElement))
            {
                type = typeElement.GetString();
            }

            if (root.TryGetProperty("released", out var releasedElement))
            {
                var released = releasedElement.GetString();
                // The year comes from the first four characters, so "2017-09-22" gives 2017. A
                // shorter or non-numeric value leaves the year null.
                if (!string.IsNullOrEmpty(released) && released.Length >= 4 &&
                    int.TryParse(released.AsSpan(0, 4), out var year))
                {
                    releaseYear = year;
                }
            }

            // If we got nothing useful, return null
            if (string.IsNullOrEmpty(name))
            {
                _logger.LogDebug("API response for {Model} missing name field", modelIdentifier);
                return null;
            }

            return new AppleDeviceEntry
            {
                ModelIdentifier = modelIdentifier,
                DeviceName = name,
                DeviceType = type,
                Generation = null, // Don't store generation
                ReleaseYear = releaseYear,
                LastUpdated = DateTime.UtcNow.ToString("o")
            };
        }
        catch (JsonException ex)
        {
            _logger.LogDebug(ex, "Failed to parse API response for {Model}", modelIdentifier);
            return null;
        }
    }

    /// <summary>
    /// Implements rate limiting for API calls.
    /// Max 10 calls per minute.
    /// </summary>
    private async Task WaitForApiSlotAsync(CancellationToken cancellationToken)
    {
        // The semaphore stays held through the delay below, so concurrent lookups queue behind a
        // waiting caller and the timestamp queue is only touched by one caller at a time. The HTTP
        // request itself runs after the semaphore is released.
        await _apiLimiter.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Clean up old timestamps
            while (_apiCallTimes.Count > 0 && DateTime.UtcNow - _apiCallTimes.Peek() > TimeSpan.FromMinutes(1))
            {
                _apiCallTimes.Dequeue();
            }

            // If we've hit the limit, wait
            if (_apiCallTimes.Count >= MaxApiCallsPerMinute)
            {
                var oldestCall = _apiCallTimes.Peek();
                // The wait lasts until the oldest call leaves the one-minute window. For example,
                // if ten calls were logged from 0 s to 9 s, a call at 20 s waits 60 - 20 = 40 s.
                var waitTime = TimeSpan.FromMinutes(1) - (DateTime.UtcNow - oldestCall);
                if (waitTime > TimeSpan.Zero)
                {
                    _logger.LogDebug("Rate limit reached, waiting {WaitTime:F1}s", waitTime.TotalSeconds);
                    await Task.Delay(waitTime, cancellationToken).ConfigureAwait(false);
                    // Once the wait is over, the oldest timestamp is outside the window, so it is
                    // dropped before this call's timestamp is added.
                    _apiCallTimes.Dequeue();
                }
            }

            // Records when the slot was granted, not when the request finished.
            _apiCallTimes.Enqueue(DateTime.UtcNow);
        }
        finally
        {
            _apiLimiter.Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Repeated Dispose calls do nothing.
        if (_disposed)
            return;

        if (disposing)
        {
            _httpClient.Dispose();
            _apiLimiter.Dispose();
        }

        _disposed = true;
    }
}
