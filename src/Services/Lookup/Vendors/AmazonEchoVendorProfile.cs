using Perceptron.Models;

namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Matches on the vendor string or on either Amazon mDNS service tag. Enrichment reads only the
/// stored services and mDNS name, so it never returns null.
/// </summary>
public class AmazonEchoVendorProfile : IVendorProfile
{
    public string VendorName => "Amazon";
    public int Priority => 15;

    public bool Matches(string vendor, string services, IReadOnlyDictionary<string, string>? mdnsProperties)
    {
        // Match Amazon Echo/Alexa devices
        if (!string.IsNullOrEmpty(vendor) && vendor.Contains("amazon", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Check for Amazon-specific services
        if (!string.IsNullOrEmpty(services))
        {
            // Amazon Echo/Alexa
            if (services.Contains("_amzn-wplay", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Amazon Alexa device
            if (services.Contains("_amzn-alexa", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public Task<VendorDeviceInfo?> EnrichAsync(string ipAddress, Device device, IReadOnlyDictionary<string, string>? mdnsProperties = null, CancellationToken cancellationToken = default)
    {
        var deviceType = DetermineDeviceType(device);
        var modelName = DetermineModelName(device, deviceType);
        var roomName = GetFriendlyName(device);

        return Task.FromResult<VendorDeviceInfo?>(new VendorDeviceInfo(
            null, // Vendor - will be set by VendorInfoService
            modelName,
            deviceType,
            null, // FirmwareVersion
            null, // SerialNumber
            roomName,
            null  // ExtraProperties
        ));
    }

    /// <summary>
    /// Order matters: a name containing both "fire" and "ring" is typed as a streaming player.
    /// Anything unmatched becomes a voice assistant.
    /// </summary>
    private static string DetermineDeviceType(Device device)
    {
        var services = device.Services?.ToLowerInvariant() ?? "";
        var mdnsName = device.MdnsName?.ToLowerInvariant() ?? "";

        // Check for Fire TV first
        if (services.Contains("_amazonfiretv") || mdnsName.Contains("fire"))
        {
            return "Streaming Media Player";
        }

        // Check for Ring doorbell/camera
        if (mdnsName.Contains("ring"))
        {
            return "Doorbell";
        }

        // Default: Amazon Echo
        return "Voice Assistant";
    }

    /// <summary>
    /// These are substring tests and the first hit wins. Echo keywords are checked before Fire TV,
    /// so "fire-show" gives "Amazon Echo Show", and "kitchen-dot" gives "Amazon Echo Dot".
    /// </summary>
    private static string DetermineModelName(Device device, string deviceType)
    {
        var mdnsName = device.MdnsName?.ToLowerInvariant() ?? "";

        // Check for specific Echo models in the name
        if (mdnsName.Contains("show"))
            return "Amazon Echo Show";

        if (mdnsName.Contains("dot"))
            return "Amazon Echo Dot";

        if (mdnsName.Contains("studio"))
            return "Amazon Echo Studio";

        if (mdnsName.Contains("sub"))
            return "Amazon Echo Sub";

        if (mdnsName.Contains("flex"))
            return "Amazon Echo Flex";

        if (mdnsName.Contains("pop"))
            return "Amazon Echo Pop";

        // Check for Fire TV models
        if (mdnsName.Contains("fire") && mdnsName.Contains("tv"))
            return "Amazon Fire TV";

        if (mdnsName.Contains("fire") && mdnsName.Contains("stick"))
            return "Amazon Fire TV Stick";

        // Check for Ring models
        if (mdnsName.Contains("ring"))
            return "Ring Doorbell";

        // Return generic model name based on device type
        return deviceType switch
        {
            "Streaming Media Player" => "Amazon Fire TV",
            "Doorbell" => "Ring Device",
            _ => "Amazon Echo"
        };
    }

    private static string? GetFriendlyName(Device device)
    {
        // Try mDNS name first, but filter out auto-generated names
        if (!string.IsNullOrEmpty(device.MdnsName))
        {
            var name = device.MdnsName;

            // Check if it looks like an auto-generated hardware ID
            // Hardware IDs are typically long hex strings or UUIDs
            if (name.Length > 20 && name.All(c => char.IsLetterOrDigit(c) || c == '-'))
            {
                // Check if it's mostly alphanumeric without readable words
                // Amazon uses UUIDs like "AMZN.4F6A5613-04D8-4E92-AAC0-96767887D439.A28"
                return null; // Don't use this as a friendly name
            }

            // Check for generic Amazon naming with UUIDs
            if (name.Equals("amazon-echo", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("amazon-", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return name;
        }
        return null;
    }

    public IEnumerable<DeviceUrl> GetUrls(string ipAddress, Device device, IReadOnlySet<int> openPorts)
    {
        // Amazon Echo devices don't typically have a web interface
        yield break;
    }
}
