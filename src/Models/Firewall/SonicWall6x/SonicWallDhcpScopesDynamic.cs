/*
 * Models the JSON bodies of the SonicOS DHCP scope endpoints for System.Text.Json. Dynamic scopes
 * sit in a top-level "dynamic" array. Static scopes sit deeper, under dhcp_server, then ipv4, then
 * scopes, then static. Each class maps one JSON level through JsonPropertyName attributes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Perceptron.Models.Firewall.SonicWall6x
{
    /// <summary>
    /// Response from /api/sonicos/dhcp-server/ipv4/scopes/dynamic
    /// </summary>
    public class SonicWallDhcpScopesDynamic
    {
        /// <summary>
        /// If the response has no "dynamic" key, this list stays null because it has no
        /// initializer.
        /// </summary>
        [JsonPropertyName("dynamic")]
        public List<SonicWallDynamicScope> Dynamic { get; set; }
    }

    /// <summary>
    /// A single dynamic DHCP scope entry.
    /// </summary>
    public class SonicWallDynamicScope
    {
        [JsonPropertyName("interface")]
        public SonicWallInterfaceRef Interface { get; set; }

        [JsonPropertyName("enable")]
        public bool Enable { get; set; }

        [JsonPropertyName("default_gateway")]
        public string DefaultGateway { get; set; }

        /// <summary>
        /// Start and End default to empty strings, so they are not null when the JSON leaves them
        /// out. DefaultGateway and SubnetMask have no default and stay null in that case.
        /// </summary>
        [JsonPropertyName("start")]
        public string Start { get; set; } = string.Empty;

        [JsonPropertyName("end")]
        public string End { get; set; } = string.Empty;

        [JsonPropertyName("subnet_mask")]
        public string SubnetMask { get; set; }

        /// <summary>
        /// A missing lease_time leaves this at 0.
        /// </summary>
        [JsonPropertyName("lease_time")]
        public int LeaseTime { get; set; }
    }

    /// <summary>
    /// Reference to a firewall interface by name.
    /// Used in DHCP scope entries to identify the interface.
    /// </summary>
    public class SonicWallInterfaceRef
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Response from /api/sonicos/dhcp-server/ipv4/scopes/static
    /// </summary>
    public class SonicWallStaticScopesResponse
    {
        /// <summary>
        /// Each nested level stays null if its key is absent, so code reading the chain has to
        /// check every step.
        /// </summary>
        [JsonPropertyName("dhcp_server")]
        public SonicWallDhcpServerStatic DhcpServer { get; set; }
    }

    public class SonicWallDhcpServerStatic
    {
        [JsonPropertyName("ipv4")]
        public SonicWallDhcpIpv4Static Ipv4 { get; set; }
    }

    public class SonicWallDhcpIpv4Static
    {
        [JsonPropertyName("scopes")]
        public SonicWallDhcpScopesStatic Scopes { get; set; }
    }

    public class SonicWallDhcpScopesStatic
    {
        [JsonPropertyName("static")]
        public List<SonicWallStaticEntry> Static { get; set; }
    }
}
