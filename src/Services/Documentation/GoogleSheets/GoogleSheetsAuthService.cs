using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Perceptron.Services.Documentation.GoogleSheets;

/// <summary>
/// Google sign-in for an installed program: OAuth 2.0 authorization code with PKCE (RFC 7636) and a
/// loopback redirect (RFC 8252). The refresh token is kept by the documentation settings service in
/// the credential store; the access token only in memory.
/// </summary>
public class GoogleSheetsAuthService
{
    // PERCEPTRON_GOOGLE_OAUTH_URL points both sign-in hosts elsewhere (e.g. a stand-in on 127.0.0.1).
    private static readonly string AuthorizationEndpoint =
        (Environment.GetEnvironmentVariable("PERCEPTRON_GOOGLE_OAUTH_URL") ?? "https://accounts.google.com") + "/o/oauth2/v2/auth";
    private static readonly string OAuthApiBase =
        Environment.GetEnvironmentVariable("PERCEPTRON_GOOGLE_OAUTH_URL") ?? "https://oauth2.googleapis.com";
    private const string Scopes = "https://www.googleapis.com/auth/spreadsheets https://www.googleapis.com/auth/drive.readonly";
    /// <summary>
    /// Used by the manual path: nothing listens there, so the code is copied from the browser's
    /// address bar.
    /// </summary>
    private const string ManualRedirectUri = "http://127.0.0.1";

    // The program ships no client of its own; the installed-app client comes from the environment.
    private static readonly string ClientId = Environment.GetEnvironmentVariable("PERCEPTRON_GOOGLE_CLIENT_ID") ?? "";
    private static readonly string ClientSecret = Environment.GetEnvironmentVariable("PERCEPTRON_GOOGLE_CLIENT_SECRET") ?? "";

    private readonly IDocumentationSettingsService _settingsService;
    private readonly HttpClient _httpClient;
    private readonly ILogger<GoogleSheetsAuthService> _logger;
    private string? _accessToken;
    private DateTime _accessTokenExpiresAt;
    private string _codeVerifier = "";
    private string _redirectUri = ManualRedirectUri;

    public GoogleSheetsAuthService(
        IDocumentationSettingsService settingsService,
        HttpClient httpClient,
        ILogger<GoogleSheetsAuthService> logger)
    {
        _settingsService = settingsService;
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Raised with true after a sign-in stores a refresh token and with false after sign-out.
    /// </summary>
    public event EventHandler<bool>? AuthenticationChanged;

    /// <summary>
    /// Opens the browser at the consent page and waits on a loopback listener for the redirect.
    /// </summary>
    public async Task<bool> AuthenticateAsync(CancellationToken ct = default)
    {
        var freePortListener = new TcpListener(IPAddress.Loopback, 0);
        freePortListener.Start();
        var redirectUri = $"http://127.0.0.1:{((IPEndPoint)freePortListener.LocalEndpoint).Port}/";
        freePortListener.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add(redirectUri);
        listener.Start();

        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        Process.Start(new ProcessStartInfo(BuildAuthorizationUrl(redirectUri, state)) { UseShellExecute = true });

        var context = await listener.GetContextAsync().WaitAsync(ct).ConfigureAwait(false);
        var code = context.Request.QueryString["code"];
        // A redirect carrying another state was not started here (RFC 6749 §10.12).
        var ok = !string.IsNullOrEmpty(code) && context.Request.QueryString["state"] == state;
        var page = Encoding.UTF8.GetBytes(ok ? "Signed in to Google. You can close this window." : "Google sign-in failed.");
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page, ct).ConfigureAwait(false);
        context.Response.Close();

        return ok && await ExchangeCodeAsync(code!).ConfigureAwait(false);
    }

    public Task<string> GetAuthorizationUrlAsync()
    {
        return Task.FromResult(BuildAuthorizationUrl(ManualRedirectUri, Base64Url(RandomNumberGenerator.GetBytes(16))));
    }

    /// <summary>
    /// Exchanges a code from the last authorization URL built here for tokens.
    /// </summary>
    public async Task<bool> ExchangeCodeAsync(string code)
    {
        var signedIn = await RequestTokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code.Trim(),
            ["redirect_uri"] = _redirectUri,
            ["code_verifier"] = _codeVerifier
        }).ConfigureAwait(false);
        if (signedIn)
            AuthenticationChanged?.Invoke(this, true);
        return signedIn;
    }

    /// <summary>
    /// Returns the cached access token, or one refreshed with the stored refresh token; null when
    /// there is none or the refresh fails.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync()
    {
        if (_accessToken != null && DateTime.UtcNow < _accessTokenExpiresAt)
            return _accessToken;

        var refreshToken = await _settingsService.GetGoogleRefreshTokenAsync().ConfigureAwait(false);
        if (string.IsNullOrEmpty(refreshToken))
            return null;

        var refreshed = await RequestTokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken
        }).ConfigureAwait(false);
        return refreshed ? _accessToken : null;
    }

    public async Task<bool> HasValidTokenAsync()
    {
        return !string.IsNullOrEmpty(await GetAccessTokenAsync().ConfigureAwait(false));
    }

    public Task<bool> IsAuthenticatedAsync()
    {
        return _settingsService.HasGoogleAuthAsync();
    }

    /// <summary>
    /// Revokes the refresh token (RFC 7009) where possible, then forgets both tokens.
    /// </summary>
    public async Task SignOutAsync()
    {
        var refreshToken = await _settingsService.GetGoogleRefreshTokenAsync().ConfigureAwait(false);
        if (!string.IsNullOrEmpty(refreshToken))
        {
            try
            {
                using var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = refreshToken });
                using var response = await _httpClient.PostAsync($"{OAuthApiBase}/revoke", content).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to revoke the Google token");
            }
        }

        await _settingsService.ClearGoogleAuthAsync().ConfigureAwait(false);
        _accessToken = null;
        AuthenticationChanged?.Invoke(this, false);
    }

    private string BuildAuthorizationUrl(string redirectUri, string state)
    {
        _redirectUri = redirectUri;
        _codeVerifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(_codeVerifier)));

        // access_type=offline and prompt=consent make Google return a refresh token every time.
        return $"{AuthorizationEndpoint}?client_id={Uri.EscapeDataString(ClientId)}" +
               $"&redirect_uri={Uri.EscapeDataString(redirectUri)}&response_type=code" +
               $"&scope={Uri.EscapeDataString(Scopes)}&state={state}" +
               $"&code_challenge={challenge}&code_challenge_method=S256&access_type=offline&prompt=consent";
    }

    /// <summary>
    /// Posts a grant to the token endpoint, caches the access token and stores any refresh token
    /// that comes back.
    /// </summary>
    private async Task<bool> RequestTokenAsync(Dictionary<string, string> form)
    {
        form["client_id"] = ClientId;
        form["client_secret"] = ClientSecret;
        try
        {
            using var content = new FormUrlEncodedContent(form);
            using var response = await _httpClient.PostAsync($"{OAuthApiBase}/token", content).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Google token request ({Grant}) failed: {Status} {Body}", form["grant_type"], response.StatusCode, body);
                return false;
            }

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            _accessToken = root.GetProperty("access_token").GetString();
            // A minute is taken off so a token is not used in its last moments.
            _accessTokenExpiresAt = DateTime.UtcNow.AddSeconds(
                (root.TryGetProperty("expires_in", out var expires) ? expires.GetInt32() : 3600) - 60);
            if (root.TryGetProperty("refresh_token", out var refresh) && refresh.GetString() is { Length: > 0 } refreshToken)
                await _settingsService.SaveGoogleRefreshTokenAsync(refreshToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Google token request ({Grant}) failed", form["grant_type"]);
            return false;
        }
    }

    private static string Base64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
