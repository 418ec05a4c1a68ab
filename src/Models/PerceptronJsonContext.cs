using System.Text.Json;
using System.Text.Json.Serialization;
using Perceptron.Services.Lookup;

namespace Perceptron.Models;

// Source generation for the JSON the discovery, lookup and inspector code reads and writes.
[JsonSerializable(typeof(List<MacVendorRecord>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(Dictionary<string, JsonElement>))]
[JsonSerializable(typeof(List<ServiceBanner>))]
[JsonSerializable(typeof(List<NameCandidate>))]
[JsonSerializable(typeof(SddpDeviceInfo))]
[JsonSerializable(typeof(SnmpDeviceInfo))]
[JsonSerializable(typeof(MacVendorDatabaseInfo))]
[JsonSerializable(typeof(AppleDatabaseInfo))]
internal partial class PerceptronJsonContext : JsonSerializerContext
{
}
