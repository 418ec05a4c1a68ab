/*
 * Plain data classes for the firewall's DHCP scopes, static reservations and active leases, plus
 * the stored firewall connection settings. The classes hold no logic. FirewallSettingsRepository
 * maps FirewallSettings to and from SQLite: it stores FirewallType as its integer value, the
 * booleans as 0 or 1, and the dates as round-trip "o" strings.
 */
namespace Perceptron.Models.Firewall;

/// <summary>
/// A DHCP scope of the firewall.
/// </summary>
public class DhcpScope
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Interface { get; set; } = string.Empty;
    public string NetworkAddress { get; set; } = string.Empty;
    public string SubnetMask { get; set; } = string.Empty;
    public string RangeStart { get; set; } = string.Empty;
    public string RangeEnd { get; set; } = string.Empty;
    public string Gateway { get; set; } = string.Empty;
    public string DnsServer1 { get; set; } = string.Empty;
    public string? DnsServer2 { get; set; }
    public int LeaseTime { get; set; }
    public bool IsEnabled { get; set; }
    public int ActiveLeases { get; set; }
    public int ReservationCount { get; set; }
}

/// <summary>
/// A static DHCP reservation (MAC to IP) on the firewall.
/// </summary>
public class DhcpReservation
{
    /// <summary>
    /// Nullable ScopeId lets a reservation exist without being tied to a scope.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string? ScopeId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// A reservation counts as enabled unless a caller sets this to false.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public DateTime? CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
}

/// <summary>
/// An active DHCP lease.
/// </summary>
public class DhcpLease
{
    public string IpAddress { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string? Hostname { get; set; }
    public string? State { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// Row of the FirewallSettings table.
/// </summary>
public class FirewallSettings
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Stored as the enum's integer value, so renumbering FirewallType members would change what
    /// existing rows mean.
    /// </summary>
    public FirewallType FirewallType { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public bool VerifySsl { get; set; }
    /// <summary>
    /// Defaults to 30 only for objects built in code; rows read back from the database always carry
    /// their stored value.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    public bool AutoSyncOnScan { get; set; }
    /// <summary>
    /// Null is stored as a database NULL and read back as null; a set value round-trips with its
    /// DateTimeKind.
    /// </summary>
    public DateTime? LastConnected { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
}
