using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Perceptron.Models
{
    // Source generation for JSON serialization - avoids reflection overhead
    [JsonSerializable(typeof(OvrCAuthToken))]
    [JsonSerializable(typeof(OvrCLoginRequest))]
    [JsonSerializable(typeof(OvrCRefreshRequest))]
    [JsonSerializable(typeof(OvrCLocation))]
    [JsonSerializable(typeof(List<OvrCLocation>))]
    [JsonSerializable(typeof(OvrCDevice))]
    [JsonSerializable(typeof(List<OvrCDevice>))]
    [JsonSerializable(typeof(OvrCOutlet))]
    [JsonSerializable(typeof(List<OvrCOutlet>))]
    [JsonSerializable(typeof(OvrCOutletControlRequest))]
    [JsonSerializable(typeof(OvrCWattBoxOutletRequest))]
    [JsonSerializable(typeof(OvrCWattBoxOutletConfigRequest))]
    [JsonSerializable(typeof(OvrCWattBoxOutletConfigItem))]
    [JsonSerializable(typeof(List<OvrCWattBoxOutletConfigItem>))]
    [JsonSerializable(typeof(OvrCApiResponse<OvrCAuthToken>))]
    [JsonSerializable(typeof(OvrCApiResponse<OvrCLocation>))]
    [JsonSerializable(typeof(OvrCApiResponse<List<OvrCLocation>>))]
    [JsonSerializable(typeof(OvrCApiResponse<OvrCDevice>))]
    [JsonSerializable(typeof(OvrCApiResponse<List<OvrCDevice>>))]
    [JsonSerializable(typeof(OvrCApiResponse<OvrCOutlet>))]
    [JsonSerializable(typeof(OvrCApiResponse<List<OvrCOutlet>>))]
    [JsonSerializable(typeof(OvrCItemsResponse<OvrCLocation>))]
    [JsonSerializable(typeof(Services.Discovery.OvrCDeviceEnrichmentData))]
    [JsonSerializable(typeof(OvrCDeviceFindResponse))]
    [JsonSerializable(typeof(OvrCDeviceRenameRequest))]
    [JsonSerializable(typeof(OvrCClaimInfo))]
    [JsonSerializable(typeof(List<OvrCClaimInfo>))]
    [JsonSerializable(typeof(WattBoxOutlet))]
    [JsonSerializable(typeof(List<WattBoxOutlet>))]
    [JsonSerializable(typeof(WattBoxMessage))]
    [JsonSerializable(typeof(OvrCWattBoxOutletConfig))]
    [JsonSerializable(typeof(OvrCWattBoxStatus))]
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    internal partial class OvrCJsonContext : JsonSerializerContext
    {
    }
}
