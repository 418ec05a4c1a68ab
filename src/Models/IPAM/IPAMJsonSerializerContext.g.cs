using System.Text.Json.Serialization;

namespace Perceptron.Models.IPAM
{
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(global::Perceptron.Models.IPAM.DeviceProfile))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Perceptron.Models.IPAM.DeviceProfile>))]
    [JsonSerializable(typeof(global::Perceptron.Models.IPAM.DetectionRule))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Perceptron.Models.IPAM.DetectionRule>))]
    [JsonSerializable(typeof(global::Perceptron.Models.IPAM.IpAllocation))]
    [JsonSerializable(typeof(global::Perceptron.Models.IPAM.IpAvailabilityResult))]
    internal partial class IpamJsonContext : JsonSerializerContext
    {
    }
}
