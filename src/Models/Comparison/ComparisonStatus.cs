namespace Perceptron.Models.Comparison;

/// <summary>
/// Status from comparing a scanned device against DHCP reservations and documentation.
/// </summary>
public enum ComparisonStatus
{
    /// <summary>
    /// Device has matching reservation and is documented.
    /// </summary>
    Ok,

    /// <summary>
    /// Device has documentation but no DHCP reservation on the firewall.
    /// </summary>
    NoReservation,

    /// <summary>
    /// Device has reservation but is not documented.
    /// </summary>
    NotDocumented,

    /// <summary>
    /// Device IP doesn't match its reservation.
    /// </summary>
    IpMismatch,

    /// <summary>
    /// New device not in documentation or existing reservation.
    /// </summary>
    NewDevice,

    /// <summary>
    /// Device has reservation but was not found on the network (device exists but offline).
    /// </summary>
    Stale,

    /// <summary>
    /// Device on network that is not managed (no documentation or reservation).
    /// </summary>
    Unmanaged,

    /// <summary>
    /// Device MAC address doesn't match what's documented (same IP).
    /// </summary>
    MacMismatch,

    /// <summary>
    /// Device has multiple issues (reservation mismatch + documentation mismatch).
    /// </summary>
    MultipleIssues
}
