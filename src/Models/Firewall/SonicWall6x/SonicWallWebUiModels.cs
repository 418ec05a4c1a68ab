/*
 * JSON shapes for the data sets returned by the SonicWall web UI's getJsonData.json endpoint.
 * JsonPropertyName maps each property to the camelCase or short key that the page returns.
 */
using System.Text.Json.Serialization;

namespace Perceptron.Models.Firewall.SonicWall6x
{
    /// <summary>
    /// Response of getJsonData.json?dataSet=dhcpServerLeases.
    /// </summary>
    public class SonicWallLeasesData
    {
        /// <summary>
        /// Null when the response has no "leases" key, so callers must handle null as well as an
        /// empty list.
        /// </summary>
        [JsonPropertyName("leases")]
        public List<SonicWallWebUiLease>? Leases { get; set; }
    }

    /// <summary>
    /// One entry of the leases array. The MAC arrives under "ethernetAddress", and the expiry is
    /// kept as the raw string from the page; nothing here parses it into a date.
    /// </summary>
    public class SonicWallWebUiLease
    {
        [JsonPropertyName("ipAddress")]
        public string IpAddress { get; set; } = string.Empty;

        [JsonPropertyName("ethernetAddress")]
        public string EthernetAddress { get; set; } = string.Empty;

        [JsonPropertyName("leaseExpires")]
        public string LeaseExpires { get; set; } = string.Empty;

        [JsonPropertyName("hostname")]
        public string? Hostname { get; set; }

        [JsonPropertyName("type")]
        public string? Type { get; set; }
    }

    /// <summary>
    /// Every field is nullable, so an entry with missing keys still deserializes.
    /// </summary>
    public class SonicWallStaticEntry
    {
        [JsonPropertyName("ip")]
        public string? Ip { get; set; }

        [JsonPropertyName("mac")]
        public string? Mac { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }

    // Listed in FirewallJsonContext only; the client logs in through form posts and reads the web UI pages.
    public class SonicWallLoginRequest { }
    public class SonicWallScopesData { }
    public class SonicWallWebUiLeaseScope { }
    public class SonicWallApiResponse { }
    public class SonicWallDhcpServer { }
    public class SonicWallDhcpScope { }
    public class SonicWallDhcpLease { }
}
