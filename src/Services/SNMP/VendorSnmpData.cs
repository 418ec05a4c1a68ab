namespace Perceptron.Services.SNMP;

/// <summary>
/// Vendor-specific SNMP data returned by an extended profile.
/// </summary>
public record VendorSnmpData
{
    /// <summary>
    /// The profile ID that discovered this data.
    /// </summary>
    public required string ProfileId { get; init; }

    /// <summary>
    /// Device name from vendor MIB (may override sysName).
    /// </summary>
    public string? DeviceName { get; init; }

    /// <summary>
    /// Device model reported by the vendor MIB.
    /// </summary>
    public string? Model { get; init; }

    /// <summary>
    /// Serial number from the vendor MIB.
    /// </summary>
    public string? SerialNumber { get; init; }

    /// <summary>
    /// Firmware/software version.
    /// </summary>
    public string? FirmwareVersion { get; init; }

    /// <summary>
    /// Device role (e.g., "stack-master", "access-point", "membership-node").
    /// </summary>
    public string? Role { get; init; }

    /// <summary>
    /// Additional properties specific to the vendor (stack status, CAPWAP state, etc.).
    /// </summary>
    public Dictionary<string, string> ExtendedProperties { get; init; } = new();

    /// <summary>
    /// Discovered member/child devices (switch stack members, access points, flexible NAC nodes).
    /// </summary>
    public Dictionary<string, DiscoveredMemberDevice> MemberDevices { get; init; } = new();
}

/// <summary>
/// A member or child device discovered through vendor-specific SNMP polling.
/// </summary>
public record DiscoveredMemberDevice
{
    /// <summary>
    /// MAC address of the member device.
    /// </summary>
    public required string MacAddress { get; init; }

    /// <summary>
    /// Device name or hostname.
    /// </summary>
    public string? DeviceName { get; init; }

    /// <summary>
    /// IP address of the member device.
    /// </summary>
    public string? IpAddress { get; init; }

    /// <summary>
    /// Device model.
    /// </summary>
    public string? Model { get; init; }

    /// <summary>
    /// Serial number.
    /// </summary>
    public string? SerialNumber { get; init; }

    /// <summary>
    /// Role within the stack/system (e.g., "stack-master", "stack-member").
    /// </summary>
    public string? Role { get; init; }

    /// <summary>
    /// Current status (e.g., "ready", "connected", "disconnected").
    /// </summary>
    public string? Status { get; init; }

    /// <summary>
    /// Uptime description.
    /// </summary>
    public string? Uptime { get; init; }

    /// <summary>
    /// Additional vendor-specific properties.
    /// </summary>
    public Dictionary<string, string> Properties { get; init; } = new();
}
