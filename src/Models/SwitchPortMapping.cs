namespace Perceptron.Models;

/// <summary>
/// Row of the SwitchPortMappings table: the switch port a device's MAC was learnt on.
/// </summary>
public class SwitchPortMapping
{
    public int Id { get; set; }
    public string DeviceMacAddress { get; set; } = string.Empty;
    public string SwitchIpAddress { get; set; } = string.Empty;
    public string? SwitchName { get; set; }
    public int PortIndex { get; set; }
    public string? PortName { get; set; }
    public int? VlanId { get; set; }
    public DateTime DiscoveredAt { get; set; }
}
