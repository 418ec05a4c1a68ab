/*
 * Holds a switch name, switch IP, port name and VLAN, with fixed JSON names and a source-generated
 * serializer context for the type.
 */
using System.Text.Json.Serialization;

namespace Perceptron.Models;

public class SwitchPortInfo
{
    [JsonPropertyName("SwitchName")]
    public string? SwitchName { get; set; }

    [JsonPropertyName("SwitchIp")]
    public string? SwitchIp { get; set; }

    [JsonPropertyName("PortName")]
    public string? PortName { get; set; }

    /// <summary>
    /// Nullable, so a missing VLAN stays distinct from VLAN zero.
    /// </summary>
    [JsonPropertyName("VlanId")]
    public int? VlanId { get; set; }
}

[JsonSerializable(typeof(SwitchPortInfo))]
public partial class SwitchPortJsonContext : JsonSerializerContext
{
}
