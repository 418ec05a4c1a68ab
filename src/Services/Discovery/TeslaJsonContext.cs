using System.Text.Json.Serialization;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Source generation for the Wall Connector's /api/1 answers and the info stored in RawDiscoveryData.
/// </summary>
[JsonSerializable(typeof(TeslaVersionResponse))]
[JsonSerializable(typeof(TeslaWifiStatusResponse))]
[JsonSerializable(typeof(TeslaVitalsResponse))]
[JsonSerializable(typeof(TeslaLifetimeResponse))]
[JsonSerializable(typeof(TeslaWallConnectorInfo))]
internal partial class TeslaJsonContext : JsonSerializerContext
{
}
