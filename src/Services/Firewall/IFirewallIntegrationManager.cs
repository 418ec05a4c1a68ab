using Perceptron.Models.Firewall;

namespace Perceptron.Services.Firewall;

/// <summary>
/// Orchestrates firewall reservation synchronization.
/// </summary>
public interface IFirewallIntegrationManager
{
    /// <summary>
    /// Raised when reservations are refreshed from the firewall.
    /// </summary>
    event EventHandler<ReservationsChangedEventArgs> ReservationsChanged;

    /// <summary>
    /// Gets whether firewall integration is enabled and configured.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Gets whether we're currently connected to the firewall.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Gets the current firewall client.
    /// </summary>
    IFirewallClient CurrentClient { get; }

    /// <summary>
    /// Initializes the integration manager and connects to the firewall.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// Connects to the configured firewall.
    /// </summary>
    Task<(bool Success, string Message)> ConnectAsync(CancellationToken ct = default);

    /// <summary>
    /// Disconnects from the firewall.
    /// </summary>
    void Disconnect();

    /// <summary>
    /// Refreshes the reservations cache from the firewall.
    /// </summary>
    Task RefreshReservationsAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets cached reservations.
    /// </summary>
    IReadOnlyList<DhcpReservation> GetCachedReservations();

    /// <summary>
    /// Gets available DHCP scopes.
    /// </summary>
    Task<List<DhcpScope>> GetScopesAsync(CancellationToken ct = default);

    /// <summary>
    /// Finds a reservation by MAC address.
    /// </summary>
    DhcpReservation FindReservationByMac(string macAddress);

    /// <summary>
    /// Creates a new DHCP reservation using the specified scope on the firewall.
    /// </summary>
    /// <param name="scopeId">The DHCP scope ID where the reservation will be created.</param>
    /// <param name="macAddress">MAC address for the reservation.</param>
    /// <param name="ipAddress">IP address for the reservation.</param>
    /// <param name="name">Hostname for the reservation.</param>
    /// <param name="description">Optional description.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The created reservation with database ID populated.</returns>
    Task<DhcpReservation> CreateReservationAsync(
        string scopeId,
        string macAddress,
        string ipAddress,
        string name,
        string description = null,
        CancellationToken ct = default);

    /// <summary>
    /// Updates an existing reservation on the firewall.
    /// </summary>
    Task<DhcpReservation> UpdateReservationAsync(DhcpReservation reservation, CancellationToken ct = default);

    /// <summary>
    /// Deletes a reservation from the firewall.
    /// </summary>
    Task DeleteReservationAsync(string scopeId, string reservationId, CancellationToken ct = default);
}
