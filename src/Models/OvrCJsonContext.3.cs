/*
 * Declares the source-generated System.Text.Json metadata for the authentication, location,
 * device, outlet, claim and WattBox models, so they can be serialized without runtime reflection.
 * The class is partial and empty because the JSON source generator writes its other half. Every
 * type, including each closed generic such as a list or a response wrapper, needs its own entry; a
 * type not listed here has no metadata in this context.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Perceptron.Models;
using Perceptron.Services.Discovery;

namespace Perceptron.Models
{
    // These options apply to every listed type. Properties with no explicit name are written in
    // camelCase, so a property named Foo becomes "foo", while a JsonPropertyName attribute takes
    // precedence over this policy. Properties whose value is null are left out when writing, and
    // WhenWritingNull does not change how reading works.
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    )]
    [JsonSerializable(typeof(OvrCAuthToken))]
    [JsonSerializable(typeof(OvrCLoginRequest))]
    [JsonSerializable(typeof(OvrCRefreshRequest))]

    // OvrC API Entity types
    [JsonSerializable(typeof(OvrCLocation))]
    [JsonSerializable(typeof(List<OvrCLocation>))]
    [JsonSerializable(typeof(OvrCDevice))]
    [JsonSerializable(typeof(List<OvrCDevice>))]
    [JsonSerializable(typeof(OvrCOutlet))]
    [JsonSerializable(typeof(List<OvrCOutlet>))]
    [JsonSerializable(typeof(OvrCOutletControlRequest))]
    [JsonSerializable(typeof(OvrCWattBoxOutletRequest))]
    [JsonSerializable(typeof(OvrCWattBoxOutletConfigRequest))]

    // OvrC outlet configuration
    [JsonSerializable(typeof(OvrCWattBoxOutletConfigItem))]
    [JsonSerializable(typeof(List<OvrCWattBoxOutletConfigItem>))]

    // OvrC API Response types (generic specializations - required for source generation)
    [JsonSerializable(typeof(OvrCApiResponse<OvrCAuthToken>))]
    [JsonSerializable(typeof(OvrCApiResponse<OvrCLocation>))]
    [JsonSerializable(typeof(OvrCApiResponse<List<OvrCLocation>>))]
    [JsonSerializable(typeof(OvrCApiResponse<OvrCDevice>))]
    [JsonSerializable(typeof(OvrCApiResponse<List<OvrCDevice>>))]
    [JsonSerializable(typeof(OvrCApiResponse<OvrCOutlet>))]
    [JsonSerializable(typeof(OvrCApiResponse<List<OvrCOutlet>>))]
    [JsonSerializable(typeof(OvrCItemsResponse<OvrCLocation>))]

    // OvrC device enrichment data
    [JsonSerializable(typeof(OvrCDeviceEnrichmentData))]

    // OvrC Find action
    [JsonSerializable(typeof(OvrCDeviceFindResponse))]

    // OvrC Device Management
    [JsonSerializable(typeof(OvrCDeviceRenameRequest))]
    [JsonSerializable(typeof(OvrCClaimInfo))]
    [JsonSerializable(typeof(List<OvrCClaimInfo>))]

    // WattBox Models (for outlet status from STATUS? command)
    [JsonSerializable(typeof(WattBoxOutlet))]
    [JsonSerializable(typeof(List<WattBoxOutlet>))]
    [JsonSerializable(typeof(WattBoxMessage))]
    [JsonSerializable(typeof(OvrCWattBoxOutletConfig))]
    [JsonSerializable(typeof(OvrCWattBoxStatus))]
    internal partial class OvrCJsonContext : JsonSerializerContext
    {
    }
}
