/*
 * Bundles the OvrC settings, auth, device and outlet services behind one object and tracks whether
 * a connection test has passed. The constructor forwards the error events of the auth, device and
 * outlet services to its own OnError with itself as sender, so subscribers need only one handler.
 * ConnectAsync checks the enabled setting, then stored credentials, then a live auth test, and
 * sets the flag from the outcome. Disconnect clears the flag along with the auth tokens.
 */
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.OvrC;

public class OvrCIntegrationManager : IOvrCIntegrationManager
{
    private readonly ILogger<OvrCIntegrationManager> _logger;
    private bool _isConnected;

    public OvrCIntegrationManager(
        IOvrCSettingsService settings,
        IOvrCAuthService auth,
        IOvrCDeviceService devices,
        IOvrCOutletService outlets,
        ILogger<OvrCIntegrationManager> logger)
    {
        Settings = settings;
        Auth = auth;
        Devices = devices;
        Outlets = outlets;
        _logger = logger;

        // Forward error events from services
        Auth.OnAuthenticationError += (s, e) => OnError?.Invoke(this, e);
        Devices.OnError += (s, e) => OnError?.Invoke(this, e);
        Outlets.OnError += (s, e) => OnError?.Invoke(this, e);
    }

    public bool IsConnected => _isConnected;

    public IOvrCSettingsService Settings { get; }
    public IOvrCAuthService Auth { get; }
    public IOvrCDeviceService Devices { get; }
    public IOvrCOutletService Outlets { get; }

    public event EventHandler? OnConnected;
    public event EventHandler? OnDisconnected;
    public event EventHandler<string>? OnError;

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        try
        {
            // A disabled integration returns false quietly, while missing credentials also raise
            // OnError.
            if (!Settings.IsEnabled)
            {
                _logger.LogDebug("OvrC integration is disabled");
                return false;
            }

            if (!await Settings.HasCredentialsAsync().ConfigureAwait(false))
            {
                _logger.LogWarning("OvrC credentials not configured");
                OnError?.Invoke(this, "OvrC credentials not configured");
                return false;
            }

            // Test connection
            var (success, error) = await Auth.TestConnectionAsync(ct).ConfigureAwait(false);

            if (success)
            {
                // The flag changes only here, in the failure paths of ConnectAsync and in
                // Disconnect.
                _isConnected = true;
                _logger.LogInformation("Connected to OvrC API");
                OnConnected?.Invoke(this, EventArgs.Empty);
                return true;
            }
            else
            {
                _isConnected = false;
                _logger.LogWarning("Failed to connect to OvrC: {Error}", error);
                OnError?.Invoke(this, error ?? "Connection failed");
                return false;
            }
        }
        catch (Exception ex)
        {
            _isConnected = false;
            _logger.LogError(ex, "OvrC connection failed");
            OnError?.Invoke(this, $"Connection failed: {ex.Message}");
            return false;
        }
    }

    public void Disconnect()
    {
        // Runs and raises OnDisconnected even when no connection was made.
        _isConnected = false;
        Auth.ClearTokens();
        _logger.LogInformation("Disconnected from OvrC API");
        OnDisconnected?.Invoke(this, EventArgs.Empty);
    }

    public Task<(bool success, string? error)> TestConnectionAsync(CancellationToken ct = default)
    {
        // Calls the auth test directly without updating IsConnected or raising any events.
        return Auth.TestConnectionAsync(ct);
    }
}
