using Perceptron.Models.Documentation;

namespace Perceptron.Services.Documentation;

/// <summary>
/// Orchestrates documentation provider integration for the application.
/// Manages provider lifecycle, device caching, and reconciliation.
/// </summary>
public interface IDocumentationIntegrationManager
{
    /// <summary>
    /// Raised when documented devices change (refresh or modification).
    /// </summary>
    event EventHandler<DocumentedDevicesChangedEventArgs>? DevicesChanged;

    /// <summary>
    /// Whether documentation integration is enabled.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Whether the documentation provider is authenticated.
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// The current documentation provider instance.
    /// </summary>
    IDocumentationProvider? CurrentProvider { get; }

    /// <summary>
    /// Initializes the documentation integration. Called on app startup.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// Starts the OAuth authentication flow for Google Sheets.
    /// </summary>
    /// <returns>The authorization URL to open in a browser.</returns>
    Task<string> StartAuthenticationAsync(CancellationToken ct = default);

    /// <summary>
    /// Completes the authentication flow with the authorization code.
    /// </summary>
    Task<bool> CompleteAuthenticationAsync(string authorizationCode, CancellationToken ct = default);

    /// <summary>
    /// Signs out of the documentation provider.
    /// </summary>
    Task SignOutAsync();

    /// <summary>
    /// Refreshes devices from all configured provider profiles.
    /// </summary>
    Task RefreshDevicesAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets all cached documented devices.
    /// </summary>
    IReadOnlyList<DocumentedDevice> GetCachedDevices();

    /// <summary>
    /// Finds a documented device by MAC address.
    /// </summary>
    /// <param name="macAddress">The MAC address to search for.</param>
    /// <returns>The matching device, or null if not found.</returns>
    DocumentedDevice? FindDeviceByMac(string macAddress);

    /// <summary>
    /// Adds a new device to the primary profile.
    /// </summary>
    Task AddDeviceAsync(DocumentedDevice device, CancellationToken ct = default);

    /// <summary>
    /// Updates an existing device in the primary profile.
    /// </summary>
    Task UpdateDeviceAsync(DocumentedDevice device, CancellationToken ct = default);
}
