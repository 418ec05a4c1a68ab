/*
 * Plain data holder for one row of the Devices table. DeviceRepository fills it column by column
 * and upserts it keyed on MacAddress plus IpAddress. On an update, a nullable field left null
 * keeps the value already stored.
 */
namespace Perceptron.Models;

/// <summary>
/// Row of the Devices table.
/// </summary>
public class DeviceEntity
{
    public int Id { get; set; }
    public string IpAddress { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string? DeviceName { get; set; }
    public string? Vendor { get; set; }
    public string? Model { get; set; }
    public string? DeviceType { get; set; }

    /// <summary>
    /// 1 = online, 0 = offline.
    /// </summary>
    public int Status { get; set; }

    /// <summary>
    /// ISO 8601 ("o") timestamps.
    /// </summary>
    public string FirstSeen { get; set; } = string.Empty;
    /// <summary>
    /// Every upsert overwrites LastSeen, while FirstSeen is written only when the row is first
    /// inserted.
    /// </summary>
    public string LastSeen { get; set; } = string.Empty;
    public string? MdnsName { get; set; }
    public string? DnsName { get; set; }
    public string? UpnpName { get; set; }
    public string? SelectedNameSource { get; set; }
    public string? RawDiscoveryData { get; set; }
}
