using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.OvrC;

/// <summary>
/// OAuth-style authentication service for OvrC cloud API.
/// Handles token lifecycle including authentication, refresh, and expiration.
/// </summary>
/// <example>
/// <code>
/// var authService = new OvrCAuthService(settings, httpClient, logger);
///
/// // Authenticate with username/password
/// var token = await authService.AuthenticateAsync();
///
/// // Get valid token (handles refresh automatically)
/// var accessToken = await authService.GetValidTokenAsync();
///
/// // Test connection
/// var (success, error) = await authService.TestConnectionAsync();
/// </code>
/// </example>
public class OvrCAuthService : IOvrCAuthService, IDisposable
{
    private readonly IOvrCSettingsService _settings;
    private readonly HttpClient _httpClient;
    private readonly ILogger<OvrCAuthService> _logger;
    private OvrCAuthToken? _currentToken;

    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    private bool _disposed;

    /// <summary>Event raised when authentication fails.</summary>
    public event EventHandler<string>? OnAuthenticationError;

    /// <summary>Event raised when token is refreshed.</summary>
    public event EventHandler? OnTokenRefreshed;

    /// <summary>
    /// Initializes a new instance of the OvrCAuthService.
    /// </summary>
    /// <param name="settings">The settings service for configuration.</param>
    /// <param name="httpClient">The HTTP client.</param>
    /// <param name="logger">The logger instance.</param>
    public OvrCAuthService(IOvrCSettingsService settings, HttpClient httpClient, ILogger<OvrCAuthService> logger)
    {
        _settings = settings;
        _httpClient = httpClient;
        // HttpClient rejects a Timeout change after its first request, so the injected client must
        // not have been used yet.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);  // Prevent indefinite hangs
        _logger = logger;
    }

    /// <summary>
    /// Authenticates with username and password to get initial tokens.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The authentication tokens.</returns>
    /// <exception cref="OvrCAuthenticationException">Thrown when authentication fails.</exception>
    public async Task<OvrCAuthToken> AuthenticateAsync(CancellationToken ct = default)
    {
        var username = await _settings.GetUsernameAsync().ConfigureAwait(false);
        var password = await _settings.GetPasswordAsync().ConfigureAwait(false);

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            // Missing credentials throw without raising OnAuthenticationError. Only an HTTP
            // failure raises it.
            throw new OvrCAuthenticationException("Username and password not configured");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_settings.BaseUrl}/v1/users/login");

        var loginRequest = new OvrCLoginRequest { Username = username, Password = password };
        var jsonContent = JsonSerializer.Serialize(loginRequest, OvrCJsonContext.Default.OvrCLoginRequest);
        request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var error = $"Authentication failed: {response.StatusCode} - {content}";
            _logger.LogError("OvrC authentication failed: {Error}", error);
            OnAuthenticationError?.Invoke(this, error);
            throw new OvrCAuthenticationException(error);
        }

        var token = JsonSerializer.Deserialize(content, OvrCJsonContext.Default.OvrCAuthToken)
                    ?? throw new OvrCAuthenticationException("Failed to deserialize auth token");
        // Expiry uses the local clock at receipt. For example, ExpiresIn 3600 received at 12:00:00
        // UTC expires at 13:00:00 UTC.
        token.ExpiresAt = DateTime.UtcNow.AddSeconds(token.ExpiresIn);

        // Store the token thread-safely
        await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _currentToken = token;
        }
        finally
        {
            _tokenLock.Release();
        }

        // Events are raised after the lock is released, so handlers can call GetValidTokenAsync
        // without deadlocking on the non-reentrant semaphore.
        _logger.LogInformation("OvrC authenticated successfully, token expires at {ExpiresAt}", token.ExpiresAt);
        OnTokenRefreshed?.Invoke(this, EventArgs.Empty);

        return token;
    }

    /// <summary>
    /// Refreshes the current access token using the refresh token.
    /// Falls back to full authentication if refresh fails.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The new authentication tokens.</returns>
    public async Task<OvrCAuthToken> RefreshTokenAsync(CancellationToken ct = default)
    {
        // A missing token or empty refresh token goes straight to full login, which throws if
        // credentials are not configured.
        if (_currentToken == null || string.IsNullOrEmpty(_currentToken.RefreshToken))
        {
            return await AuthenticateAsync(ct).ConfigureAwait(false);
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_settings.BaseUrl}/v1/auth/refresh");

        var refreshRequest = new OvrCRefreshRequest { RefreshToken = _currentToken.RefreshToken };
        var jsonContent = JsonSerializer.Serialize(refreshRequest, OvrCJsonContext.Default.OvrCRefreshRequest);
        request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);

        // On a failed refresh the response body is not read, and the stored token stays in place
        // until login succeeds.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Token refresh failed, attempting full authentication");
            return await AuthenticateAsync(ct).ConfigureAwait(false);
        }

        var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var token = JsonSerializer.Deserialize(content, OvrCJsonContext.Default.OvrCAuthToken)
                    ?? throw new OvrCAuthenticationException("Failed to deserialize refreshed token");
        token.ExpiresAt = DateTime.UtcNow.AddSeconds(token.ExpiresIn);

        // Only the assignment is guarded. The HTTP exchange runs outside the lock.
        await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _currentToken = token;
        }
        finally
        {
            _tokenLock.Release();
        }

        _logger.LogDebug("OvrC token refreshed, expires at {ExpiresAt}", token.ExpiresAt);
        OnTokenRefreshed?.Invoke(this, EventArgs.Empty);

        return token;
    }

    /// <summary>
    /// Gets a valid access token, refreshing or re-authenticating as needed.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A valid access token.</returns>
    public async Task<string> GetValidTokenAsync(CancellationToken ct = default)
    {
        await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Check if current token is still valid
            if (_currentToken != null && !_currentToken.IsExpired)
            {
                return _currentToken.AccessToken;
            }
        }
        finally
        {
            // The lock is released before refreshing because RefreshTokenAsync and
            // AuthenticateAsync take the same SemaphoreSlim to store the result, and holding it
            // here would deadlock. An empty refresh token still goes to RefreshTokenAsync, which
            // falls back to login.
            _tokenLock.Release();
        }

        // Try to refresh first, then authenticate if that fails
        var token = _currentToken?.RefreshToken != null
            ? await RefreshTokenAsync(ct).ConfigureAwait(false)
            : await AuthenticateAsync(ct).ConfigureAwait(false);

        return token.AccessToken;
    }

    /// <summary>
    /// Tests the connection and credentials by attempting authentication.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A tuple containing success status and optional error message.</returns>
    public async Task<(bool success, string? error)> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            // A successful test replaces the stored token and raises OnTokenRefreshed.
            await AuthenticateAsync(ct).ConfigureAwait(false);
            return (true, null);
        }
        catch (OvrCAuthenticationException ex)
        {
            return (false, ex.Message);
        }
        catch (HttpRequestException ex)
        {
            return (false, $"Network error: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            // TaskCanceledException arrives both from the 30 s HttpClient timeout and from caller
            // cancellation. Both are reported as a timeout.
            return (false, "Connection timed out");
        }
        catch (Exception ex)
        {
            return (false, $"Unexpected error: {ex.Message}");
        }
    }

    /// <summary>
    /// Clears the current token, forcing re-authentication on next request.
    /// </summary>
    public void ClearTokens()
    {
        // Blocks synchronously. After Dispose this throws ObjectDisposedException, as does every
        // other method that takes the lock.
        _tokenLock.Wait();
        try
        {
            _currentToken = null;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// Releases resources used by the service.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            // The HttpClient is injected and left for its owner to dispose.
            _tokenLock.Dispose();
            _disposed = true;
        }
    }
}
