using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Serilog;

namespace Perceptron.Services.OvrC;

/// <summary>
/// Service for interacting with the OvrC API.
/// </summary>
public class OvrCService
{
    /// <summary>
    /// Credentials are fixed per instance; a change of username or password needs a new service.
    /// </summary>
    private readonly string _baseApiUrl;
    private readonly string _username;
    private readonly string _password;
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Initializes a new instance of the <see cref="OvrCService"/> class.
    /// </summary>
    /// <param name="baseApiUrl">The base API URL.</param>
    /// <param name="username">The OvrC username.</param>
    /// <param name="password">The OvrC password.</param>
    public OvrCService(string baseApiUrl, string username, string password)
    {
        _baseApiUrl = baseApiUrl;
        _username = username;
        _password = password;
        // Each instance owns its own HttpClient, and the login header set on it applies to every
        // later request.
        _httpClient = new HttpClient();
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }

    #region Authentication Methods

    /// <summary>
    /// Authenticates with the OvrC API using Basic Authentication.
    /// </summary>
    /// <returns>A task representing the asynchronous operation, with a boolean indicating success.</returns>
    public async Task<bool> LoginAsync()
    {
        try
        {
            // Basic authentication sends "username:password" in Base64; ASCII encoding turns any
            // non-ASCII character into '?' before encoding.
            var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_username}:{_password}"));
            // Assigned rather than added, so calling login again replaces the earlier header
            // instead of duplicating it.
            _httpClient.DefaultRequestHeaders.Authorization = 
                new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);

            // Login is judged only by the status of a request to /me; the response body is not
            // read.
            var response = await _httpClient.GetAsync($"{_baseApiUrl}/me");
            Log.Information("OvrC login response status: {StatusCode}", response.StatusCode);
            
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Network errors are logged and reported as a failed login instead of being thrown.
            Log.Error(ex, "OvrC login failed");
            return false;
        }
    }

    #endregion

    #region Endpoint Methods

    /// <summary>
    /// Gets a list of continuations for an endpoint with pagination support.
    /// </summary>
    /// <param name="endpointUri">The resource URI of the endpoint.</param>
    /// <param name="limit">The maximum number of items to return.</param>
    /// <param name="offset">The pagination offset.</param>
    /// <param name="orderBy">The continuation type to filter by.</param>
    /// <param name="orderDirection">The order direction (ascending or descending).</param>
    /// <param name="compact">Whether to return compact responses.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task<GetEndpointContinuationListResponse?> GetEndpointContinuationListAsync(
        string endpointUri,
        int? limit = null,
        int? offset = null,
        GetEndpointContinuationListOrderBy? orderBy = null,
        GetEndpointContinuationListOrderDirection? orderDirection = null,
        bool? compact = null)
    {
        try
        {
            // The endpoint URI is escaped because it is placed inside the path, where its slashes
            // would otherwise split segments.
            var url = $"{_baseApiUrl}/endpoint/{Uri.EscapeDataString(endpointUri)}/continuation";

            // Add query parameters
            var queryParams = new List<string>();
            // Only the parameters that were supplied are sent, leaving the server defaults for the
            // rest; booleans go as 1 or 0.
            if (limit.HasValue) queryParams.Add($"limit={limit.Value}");
            if (offset.HasValue) queryParams.Add($"offset={offset.Value}");
            if (orderBy != null) queryParams.Add($"orderby={orderBy.ToApiString()}");
            if (orderDirection != null) queryParams.Add($"orderdir={orderDirection.ToApiString()}");
            if (compact.HasValue) queryParams.Add($"compact={(compact.Value ? "1" : "0")}");

            // The query string is appended only when at least one parameter exists, so no trailing
            // "?" is produced.
            if (queryParams.Any())
                url += "?" + string.Join("&", queryParams);

            var response = await _httpClient.GetAsync(url);

            // Any non-success status yields null, the same as a thrown exception, so callers
            // cannot tell the two apart.
            if (!response.IsSuccessStatusCode)
            {
                Log.Error("Failed to get endpoint continuation list. Status: {StatusCode}", response.StatusCode);
                return null;
            }

            var result = await response.Content.ReadAsStringAsync();

            // Deserialize into a wrapper object if necessary
            var data = JsonSerializer.Deserialize<GetEndpointContinuationListResponse>(result, _jsonOptions);

            return data;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting endpoint continuation list");
            return null;
        }
    }

    /// <summary>
    /// Connects or disconnects an endpoint from an OvrC site (uni-directional link).
    /// </summary>
    /// <param name="endpointUri">The resource URI of the endpoint to connect. If null, the current endpoint is used.</param>
    /// <param name="siteUri">The resource URI of the site to connect the endpoint to. If null, the request will disconnect the endpoint.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task<EndpointConnectResponse?> EndpointConnectAsync(
        string? endpointUri = null,
        string? siteUri = null)
    {
        try
        {
            var url = $"{_baseApiUrl}/endpoint_connect";

            var queryParams = new List<string>();
            // Blank values are treated as missing; leaving out siteuri makes the request a
            // disconnect rather than a connect.
            if (!string.IsNullOrWhiteSpace(endpointUri))
                queryParams.Add($"endpointuri={Uri.EscapeDataString(endpointUri)}");
            if (!string.IsNullOrWhiteSpace(siteUri))
                queryParams.Add($"siteuri={Uri.EscapeDataString(siteUri)}");

            if (queryParams.Any())
                url += "?" + string.Join("&", queryParams);

            var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                Log.Error("Failed to connect endpoint. Status: {StatusCode}", response.StatusCode);
                return null;
            }

            var result = await response.Content.ReadAsStringAsync();
            // Deserialized with default options, so the configured case-insensitive options are
            // not applied.
            var data = JsonSerializer.Deserialize<EndpointConnectResponse>(result, _jsonOptions);

            return data;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error connecting endpoint");
            return null;
        }
    }

    /// <summary>
    /// Gets a list of the current endpoint's siblings filtered by an optional OvrC device type.
    /// </summary>
    /// <param name="deviceTypeUri">The OvrC device type ResourceURI to filter by (optional).</param>
    /// <param name="macAddress">Filter results by virtual MAC address or the last 6 characters of the MAC.</param>
    /// <param name="offline">Whether to also return endpoints that are currently offline (defaults to false).</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task<Siblings?> GetEndpointSiblingsAsync(
        string? deviceTypeUri = null,
        string? macAddress = null,
        bool? offline = null)
    {
        try
        {
            var url = $"{_baseApiUrl}/endpoint_siblings";

            var queryParams = new List<string>();
            if (!string.IsNullOrWhiteSpace(deviceTypeUri))
                queryParams.Add($"devicetypeuri={Uri.EscapeDataString(deviceTypeUri)}");
            if (!string.IsNullOrWhiteSpace(macAddress))
                queryParams.Add($"macaddress={Uri.EscapeDataString(macAddress)}");
            // The offline filter is sent only when given, so a null leaves the choice to the
            // server.
            if (offline.HasValue)
                queryParams.Add($"offline={(offline.Value ? "1" : "0")}");

            if (queryParams.Any())
                url += "?" + string.Join("&", queryParams);

            var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                Log.Error("Failed to get endpoint siblings. Status: {StatusCode}", response.StatusCode);
                return null;
            }

            var result = await response.Content.ReadAsStringAsync();
            // A JSON body of "null" deserializes to null and is returned the same way as a
            // failure.
            var data = JsonSerializer.Deserialize<Siblings>(result, _jsonOptions);

            return data;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting endpoint siblings");
            return null;
        }
    }

    #endregion
}
