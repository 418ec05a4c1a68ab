/*
 * Describes discovered network services. ParseServices turns a comma-separated list of name:port
 * entries into ServiceInfo records. ServiceBanner holds the details read from one port's service
 * banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Perceptron.Models
{
    public record ServiceInfo(string Name, int? Port, string Protocol)
    {
        public static List<ServiceInfo> ParseServices(string servicesString)
        {
            if (string.IsNullOrWhiteSpace(servicesString))
            {
                // Null, empty or whitespace-only input yields an empty list rather than an error.
                return [];
            }

            return servicesString.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s =>
                {
                    var parts = s.Trim().Split(':');
                    var name = parts[0];
                    // The port is null when it is missing or not numeric, so "HTTP:80" gives 80
                    // and "HTTP:abc" gives null; anything after a second colon is ignored.
                    int? port = parts.Length > 1 && int.TryParse(parts[1], out int p) ? p : null;
                    // The protocol comes only from the name, so "SNMP-udp:161" becomes UDP and
                    // every other name becomes TCP.
                    var protocol = name.Contains("UDP", StringComparison.OrdinalIgnoreCase) ? "UDP" : "TCP";
                    return new ServiceInfo(name, port, protocol);
                })
                .ToList();
        }

    }

    public record ServiceBanner
    {
        public int Port { get; init; }

        public string ServiceName { get; init; } = string.Empty;

        public string Banner { get; init; } = string.Empty;

        public string ServerHeader { get; init; } = string.Empty;

        public string DetectedOS { get; init; } = string.Empty;

        public string ProductName { get; init; } = string.Empty;

        public string Version { get; init; } = string.Empty;
    }
}
