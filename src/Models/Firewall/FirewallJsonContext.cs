using System.Text.Json.Serialization;
using Perceptron.Models.Firewall.SonicWall6x;

namespace Perceptron.Models.Firewall;

/// <summary>
/// Source-generated JSON serializer context for firewall models.
/// This eliminates reflection-based serialization and is AOT-compatible.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip)]

// Core firewall models
[JsonSerializable(typeof(DhcpScope))]
[JsonSerializable(typeof(List<DhcpScope>))]
[JsonSerializable(typeof(DhcpReservation))]
[JsonSerializable(typeof(List<DhcpReservation>))]
[JsonSerializable(typeof(FirewallSettings))]
[JsonSerializable(typeof(List<FirewallSettings>))]

// SonicWall 6.x models
[JsonSerializable(typeof(SonicWallLoginRequest))]
[JsonSerializable(typeof(SonicWallLeasesData))]
[JsonSerializable(typeof(SonicWallWebUiLease))]
[JsonSerializable(typeof(List<SonicWallWebUiLease>))]
[JsonSerializable(typeof(SonicWallScopesData))]
[JsonSerializable(typeof(SonicWallWebUiLeaseScope))]
[JsonSerializable(typeof(List<SonicWallWebUiLeaseScope>))]
[JsonSerializable(typeof(SonicWallApiResponse))]
[JsonSerializable(typeof(SonicWallDhcpServer))]
[JsonSerializable(typeof(SonicWallDhcpScope))]
[JsonSerializable(typeof(SonicWallDhcpLease))]
[JsonSerializable(typeof(List<SonicWallDhcpScope>))]
[JsonSerializable(typeof(List<SonicWallDhcpLease>))]
internal partial class FirewallJsonContext : JsonSerializerContext
{
}
