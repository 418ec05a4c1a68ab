using System.Text.Json.Serialization;

namespace Perceptron.Models.Firewall
{
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip)]
    [JsonSerializable(typeof(DhcpScope))]
    [JsonSerializable(typeof(List<DhcpScope>))]
    [JsonSerializable(typeof(DhcpReservation))]
    [JsonSerializable(typeof(List<DhcpReservation>))]
    [JsonSerializable(typeof(FirewallSettings))]
    [JsonSerializable(typeof(List<FirewallSettings>))]
    [JsonSerializable(typeof(SonicWall6x.SonicWallLoginRequest))]
    [JsonSerializable(typeof(SonicWall6x.SonicWallLeasesData))]
    [JsonSerializable(typeof(SonicWall6x.SonicWallWebUiLease))]
    [JsonSerializable(typeof(List<SonicWall6x.SonicWallWebUiLease>))]
    [JsonSerializable(typeof(SonicWall6x.SonicWallScopesData))]
    [JsonSerializable(typeof(SonicWall6x.SonicWallWebUiLeaseScope))]
    [JsonSerializable(typeof(List<SonicWall6x.SonicWallWebUiLeaseScope>))]
    [JsonSerializable(typeof(SonicWall6x.SonicWallApiResponse))]
    [JsonSerializable(typeof(SonicWall6x.SonicWallDhcpServer))]
    [JsonSerializable(typeof(SonicWall6x.SonicWallDhcpScope))]
    [JsonSerializable(typeof(SonicWall6x.SonicWallDhcpLease))]
    [JsonSerializable(typeof(List<SonicWall6x.SonicWallDhcpScope>))]
    [JsonSerializable(typeof(List<SonicWall6x.SonicWallDhcpLease>))]
    internal partial class FirewallJsonContext : JsonSerializerContext
    {
    }
}
