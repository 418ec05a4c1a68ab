using Perceptron.Models.Firewall;

namespace Perceptron.Services.Firewall;

/// <summary>
/// Interface for firewall management clients (pfSense, OPNsense, etc.).
/// </summary>
public interface IFirewallClient : IDisposable
{
    /// <summary>
    /// Gets the firewall type this client manages.
    /// </summary>
    FirewallType FirewallType { get; }

    /// <summary>
    /// Gets the display name for this firewall type.
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Tests the connection to the firewall.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Success status and error message if failed, or firewall version if successful.</returns>
    Task<(bool Success, string Message)> TestConnectionAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets all DHCP scopes from the firewall.
    /// </summary>
    Task<List<DhcpScope>> GetDhcpScopesAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets the static DHCP reservations of one scope.
    /// </summary>
    Task<List<DhcpReservation>> GetReservationsAsync(string scopeId, CancellationToken ct = default);

    /// <summary>
    /// Gets all reservations from all scopes.
    /// </summary>
    Task<List<DhcpReservation>> GetAllReservationsAsync(CancellationToken ct = default);

    /// <summary>
    /// Creates a new DHCP static reservation.
    /// </summary>
    /// <param name="reservation">The reservation to create (should include ScopeId).</param>
    /// <returns>The created reservation with its ID populated.</returns>
    Task<DhcpReservation> CreateReservationAsync(DhcpReservation reservation, CancellationToken ct = default);

    /// <summary>
    /// Updates an existing DHCP reservation.
    /// </summary>
    /// <param name="reservation">The reservation with updated values.</param>
    Task<DhcpReservation> UpdateReservationAsync(DhcpReservation reservation, CancellationToken ct = default);

    /// <summary>
    /// Deletes a DHCP reservation.
    /// </summary>
    /// <param name="reservationId">The reservation ID to delete.</param>
    Task DeleteReservationAsync(string scopeId, string reservationId, CancellationToken ct = default);

    /// <summary>
    /// Finds a reservation by MAC address.
    /// </summary>
    /// <param name="macAddress">MAC address (supports any common format).</param>
    /// <returns>The reservation, or null if not found.</returns>
    Task<DhcpReservation> FindReservationByMacAsync(string macAddress, CancellationToken ct = default);

    /// <summary>
    /// Finds a reservation by IP address.
    /// </summary>
    /// <param name="ipAddress">IP address.</param>
    /// <returns>The reservation, or null if not found.</returns>
    Task<DhcpReservation> FindReservationByIpAsync(string ipAddress, CancellationToken ct = default);

    /// <summary>
    /// Gets all active DHCP leases from the firewall.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of active DHCP leases.</returns>
    Task<List<DhcpLease>> GetDhcpLeasesAsync(CancellationToken ct = default);

    /// <summary>
    /// Finds a DHCP lease by IP address.
    /// </summary>
    /// <param name="ipAddress">IP address.</param>
    /// <returns>The lease, or null if not found.</returns>
    Task<DhcpLease> FindLeaseByIpAsync(string ipAddress, CancellationToken ct = default);

    /// <summary>
    /// Finds a DHCP lease by MAC address.
    /// </summary>
    /// <param name="macAddress">MAC address (supports any common format).</param>
    /// <returns>The lease, or null if not found.</returns>
    Task<DhcpLease> FindLeaseByMacAsync(string macAddress, CancellationToken ct = default);
}
