namespace Perceptron.Models.IPAM;

/// <summary>
/// Reasons why an IP address is unavailable for new assignments.
/// </summary>
public enum IpUnavailableReason
{
    /// <summary>
    /// IP has a DHCP reservation (recorded in some source).
    /// </summary>
    HasReservation,

    /// <summary>
    /// IP is documented but may not have DHCP reservation.
    /// </summary>
    DocumentedElsewhere,

    /// <summary>
    /// IP was detected on the network during scan.
    /// </summary>
    InUse,

    /// <summary>
    /// IP is outside the documented subnet range.
    /// </summary>
    OutOfRange,

    /// <summary>
    /// IP is manually marked as reserved.
    /// </summary>
    Reserved
}
