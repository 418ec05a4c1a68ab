namespace Perceptron.Services.OvrC;

/// <summary>
/// Orchestrator for OvrC integration that coordinates authentication, device discovery, and outlet management.
/// </summary>
public interface IOvrCIntegrationManager
{
    /// <summary>
    /// Gets whether OvrC integration is enabled and authenticated.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Gets the current OvrC settings.
    /// </summary>
    IOvrCSettingsService Settings { get; }

    /// <summary>
    /// Gets the authentication service.
    /// </summary>
    IOvrCAuthService Auth { get; }

    /// <summary>
    /// Gets the device service.
    /// </summary>
    IOvrCDeviceService Devices { get; }

    /// <summary>
    /// Gets the outlet service.
    /// </summary>
    IOvrCOutletService Outlets { get; }
    /// <summary>
    /// Raised when integration connects.
    /// </summary>
    event EventHandler OnConnected;

    /// <summary>
    /// Raised when integration disconnects.
    /// </summary>
    event EventHandler OnDisconnected;

    /// <summary>
    /// Raised when an error occurs.
    /// </summary>
    event EventHandler<string> OnError;
    /// <summary>
    /// Connects to OvrC using stored credentials.
    /// </summary>
    Task<bool> ConnectAsync(CancellationToken ct = default);

    /// <summary>
    /// Disconnects from OvrC.
    /// </summary>
    void Disconnect();

    /// <summary>
    /// Tests the connection with current settings and credentials.
    /// </summary>
    Task<(bool success, string? error)> TestConnectionAsync(CancellationToken ct = default);
}
