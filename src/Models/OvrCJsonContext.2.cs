/*
 * Declares a source-generated System.Text.Json serializer context that builds type metadata at
 * compile time for the OvrC auth, location, device, outlet, discovery and WattBox models. The
 * class is partial so the generator can supply the members, including a static Default instance
 * and one metadata property per listed type. Only the types listed here get metadata. Each list
 * form and each closed generic wrapper, such as OvrCApiResponse<List<OvrCDevice>>, has its own
 * entry, so a type left out cannot be resolved through this context.
 */
namespace Perceptron.Models
{
    using Perceptron.Services.Discovery;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    // These options apply to every listed type. A property named DeviceId is written as
    // "deviceId", and a property whose value is null is left out of the output instead of being
    // written as null.
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    // Auth models
    [JsonSerializable(typeof(OvrCAuthToken))]
    [JsonSerializable(typeof(OvrCLoginRequest))]
    [JsonSerializable(typeof(OvrCRefreshRequest))]
    // Location models
    [JsonSerializable(typeof(OvrCLocation))]
    [JsonSerializable(typeof(List<OvrCLocation>))]
    // Device models
    [JsonSerializable(typeof(OvrCDevice))]
    [JsonSerializable(typeof(List<OvrCDevice>))]
    // Outlet models
    [JsonSerializable(typeof(OvrCOutlet))]
    [JsonSerializable(typeof(List<OvrCOutlet>))]
    [JsonSerializable(typeof(OvrCOutletControlRequest))]
    [JsonSerializable(typeof(OvrCWattBoxOutletRequest))]
    [JsonSerializable(typeof(OvrCWattBoxOutletConfigRequest))]
    [JsonSerializable(typeof(OvrCWattBoxOutletConfigItem))]
    [JsonSerializable(typeof(List<OvrCWattBoxOutletConfigItem>))]
    // Response wrappers
    [JsonSerializable(typeof(OvrCApiResponse<OvrCAuthToken>))]
    [JsonSerializable(typeof(OvrCApiResponse<OvrCLocation>))]
    [JsonSerializable(typeof(OvrCApiResponse<List<OvrCLocation>>))]
    [JsonSerializable(typeof(OvrCApiResponse<OvrCDevice>))]
    [JsonSerializable(typeof(OvrCApiResponse<List<OvrCDevice>>))]
    [JsonSerializable(typeof(OvrCApiResponse<OvrCOutlet>))]
    [JsonSerializable(typeof(OvrCApiResponse<List<OvrCOutlet>>))]
    [JsonSerializable(typeof(OvrCItemsResponse<OvrCLocation>))]
    // LAN Discovery models
    [JsonSerializable(typeof(OvrCDeviceEnrichmentData))]
    [JsonSerializable(typeof(OvrCDeviceFindResponse))]
    [JsonSerializable(typeof(OvrCDeviceRenameRequest))]
    [JsonSerializable(typeof(OvrCClaimInfo))]
    [JsonSerializable(typeof(List<OvrCClaimInfo>))]
    // WattBox models
    [JsonSerializable(typeof(WattBoxOutlet))]
    [JsonSerializable(typeof(List<WattBoxOutlet>))]
    [JsonSerializable(typeof(WattBoxMessage))]
    [JsonSerializable(typeof(OvrCWattBoxOutletConfig))]
    [JsonSerializable(typeof(OvrCWattBoxStatus))]
    internal partial class OvrCJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
    }
}
