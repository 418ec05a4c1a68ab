using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using System.Text.RegularExpressions;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service that enriches discovered devices with Sense Energy Monitor-specific information.
/// Extracts serial number from hostname pattern: Sense-{SerialNumber}
/// </summary>
public partial class SenseEnergyMonitorEnricher : ISenseEnergyMonitorEnricher
{
    private readonly ILogger<SenseEnergyMonitorEnricher> _logger;

    // Sense Energy Monitor hostname pattern: Sense-XXXXXX (where XXXXXX is alphanumeric serial)
    [GeneratedRegex(@"^Sense-([A-Z0-9]+)$", RegexOptions.IgnoreCase)]
    private static partial Regex SenseHostnameRegex();

    // MAC address prefix for Sense devices (Texas Instruments)
    private static readonly string[] SenseMacPrefixes = { "80:30:DC" };

    /// <summary>
    /// Initializes a new instance of the <see cref="SenseEnergyMonitorEnricher"/> class.
    /// </summary>
    public SenseEnergyMonitorEnricher(ILogger<SenseEnergyMonitorEnricher> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc/>
    public bool IsSenseDevice(Device device)
    {
        // Check hostname patterns first (strongest indicator)
        if (!string.IsNullOrEmpty(device.DeviceName) && SenseHostnameRegex().IsMatch(device.DeviceName))
            return true;

        if (!string.IsNullOrEmpty(device.DnsName) && SenseHostnameRegex().IsMatch(device.DnsName))
            return true;

        // Check MAC address prefix with vendor confirmation
        if (!string.IsNullOrEmpty(device.MacAddress))
        {
            // The prefix check ignores case anyway. It also assumes colon separators, so a
            // dash-separated MAC never matches.
            var mac = device.MacAddress.ToUpperInvariant();
            var matchesPrefix = SenseMacPrefixes.Any(prefix =>
                mac.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

            // The prefix alone is not enough; the vendor must also say Texas Instruments and some
            // name must contain "Sense".
            if (matchesPrefix && device.Vendor?.Contains("TEXAS INSTRUMENTS", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Additional confirmation - TI MAC with Sense-like characteristics
                if (device.DeviceName?.Contains("Sense", StringComparison.OrdinalIgnoreCase) == true ||
                    device.DnsName?.Contains("Sense", StringComparison.OrdinalIgnoreCase) == true ||
                    device.MdnsName?.Contains("Sense", StringComparison.OrdinalIgnoreCase) == true)
                    return true;
            }
        }

        return false;
    }

    /// <inheritdoc/>
    public void EnrichDevice(Device device)
    {
        if (!IsSenseDevice(device))
            return;

        _logger.LogDebug("Enriching Sense Energy Monitor at {IP}", device.IpAddress);

        // Try to extract serial number from hostname
        string? serialNumber = null;

        // The first non-null name is used even when empty, so an empty DeviceName hides a DnsName
        // that holds the serial.
        var hostname = device.DeviceName ?? device.DnsName ?? device.MdnsName;
        if (!string.IsNullOrEmpty(hostname))
        {
            var match = SenseHostnameRegex().Match(hostname);
            if (match.Success)
            {
                serialNumber = match.Groups[1].Value;
            }
        }

        // Device properties are changed on the UI thread, so this runs after the method returns;
        // the log line below may come first.
        Dispatcher.UIThread.Post(() =>
        {
            // Set device name if not already set
            if (string.IsNullOrEmpty(device.DeviceName) || SenseHostnameRegex().IsMatch(device.DeviceName))
            {
                device.DeviceName = serialNumber != null
                    ? $"Sense Energy Monitor ({serialNumber})"
                    : "Sense Energy Monitor";
            }

            // Set vendor
            device.Vendor = "Sense Labs, Inc.";

            // Set model if not already set
            if (string.IsNullOrEmpty(device.Model))
            {
                device.Model = "Energy Monitor";
            }

            // Set serial number if extracted
            if (!string.IsNullOrEmpty(serialNumber) && string.IsNullOrEmpty(device.SerialNumber))
            {
                device.SerialNumber = serialNumber;
            }

            // Set device type if not set
            if (string.IsNullOrEmpty(device.DeviceType))
            {
                device.DeviceType = "Energy Monitor";
            }
        });

        _logger.LogInformation("Sense Energy Monitor at {IP}: Serial={Serial}",
            device.IpAddress, serialNumber ?? "unknown");
    }
}
