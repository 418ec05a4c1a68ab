using System.Collections.Generic;
using System.Text.Json.Serialization;
using Perceptron.Models.Firewall.SonicWall6x;

namespace Perceptron.Models.Firewall;

[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip)]

// My Standard Object
[JsonSerializable(typeof(DhcpScope))]
[JsonSerializable(typeof(List<DhcpScope>))]
[JsonSerializable(typeof(DhcpReservation))]
[JsonSerializable(typeof(List<DhcpReservation>))]
[JsonSerializable(typeof(FirewallSettings))]
[JsonSerializable(typeof(List<FirewallSettings>))]

// SonicWall 6.x / 7.x  Web UI API DTOs — used to produce AOT-compatible
// serialization for every POST/response payload exchanged with the firewall.
// Without these, the runtime falls back to reflection-based serialization
// which fails on AOT-trimmed builds (e.g. Velopack release).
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
internal partial class FirewallJsonContext : JsonSerializerContext;
