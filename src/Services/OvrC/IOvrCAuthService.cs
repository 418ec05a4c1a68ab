using Perceptron.Models;

namespace Perceptron.Services.OvrC;

/// <summary>
/// Service for managing OvrC OAuth 2.0 authentication.
/// </summary>
public interface IOvrCAuthService : IDisposable
{
    /// <summary>
    /// Raised when authentication fails.
    /// </summary>
    event EventHandler<string> OnAuthenticationError;

    /// <summary>
    /// Raised when tokens are refreshed.
    /// </summary>
    event EventHandler OnTokenRefreshed;

    /// <summary>
    /// Authenticates with OvrC using password grant flow.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Auth token if successful, null otherwise</returns>
    Task<OvrCAuthToken> AuthenticateAsync(CancellationToken ct = default);

    /// <summary>
    /// Refreshes the access token using the refresh token.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>New auth token if successful, null otherwise</returns>
    Task<OvrCAuthToken> RefreshTokenAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets a valid access token, refreshing if needed.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Valid access token, or null if authentication failed</returns>
    Task<string> GetValidTokenAsync(CancellationToken ct = default);

    /// <summary>
    /// Tests the connection using stored credentials.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Success status and error message if failed</returns>
    Task<(bool success, string? error)> TestConnectionAsync(CancellationToken ct = default);

    /// <summary>
    /// Clears stored tokens (logs out).
    /// </summary>
    void ClearTokens();
}
