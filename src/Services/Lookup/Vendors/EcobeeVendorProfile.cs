using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Matches on the vendor string or any service containing "_ecobee". The model is resolved through
/// the vendor model catalog, with fallbacks.
/// </summary>
public class EcobeeVendorProfile : IVendorProfile
{
    private readonly IVendorModelLookupService _modelLookupService;
    private readonly ILogger<EcobeeVendorProfile> _logger;

    public EcobeeVendorProfile(
        IVendorModelLookupService modelLookupService,
        ILogger<EcobeeVendorProfile> logger)
    {
        _modelLookupService = modelLookupService;
        _logger = logger;
    }

    public string VendorName => "ecobee";
    public int Priority => 15;

    public bool Matches(string vendor, string services, IReadOnlyDictionary<string, string>? mdnsProperties)
    {
        if (!string.IsNullOrEmpty(vendor) && vendor.Contains("ecobee", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (!string.IsNullOrEmpty(services) && services.Contains("_ecobee", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Resolution order: catalog lookup by an ID from mDNS, Model or SerialNumber; then a catalog
    /// lookup by serial prefix; then the normalised Model text. DeviceType stays "Thermostat"
    /// unless a catalog entry supplies one.
    /// </summary>
    public async Task<VendorDeviceInfo?> EnrichAsync(string ipAddress, Device device, IReadOnlyDictionary<string, string>? mdnsProperties = null, CancellationToken cancellationToken = default)
    {
        string? modelName = null;
        var deviceType = "Thermostat";

        // Try to extract model from mDNS properties or device model field
        var modelIdentifier = ExtractModelIdentifier(device, mdnsProperties);

        if (!string.IsNullOrEmpty(modelIdentifier))
        {
            var modelEntry = await _modelLookupService.LookupModelAsync("ecobee", modelIdentifier, cancellationToken).ConfigureAwait(false);
            if (modelEntry != null)
            {
                modelName = modelEntry.ModelName;
                deviceType = modelEntry.DeviceType ?? "Thermostat";
                _logger.LogDebug("Resolved ecobee model {Id} to {Name}", modelIdentifier, modelName);
            }
        }

        // Fallback: If no model found via mDNS, try to derive from serial number
        if (string.IsNullOrEmpty(modelName) && !string.IsNullOrEmpty(device.SerialNumber))
        {
            var serialModelId = ExtractModelFromSerialNumber(device.SerialNumber);
            if (!string.IsNullOrEmpty(serialModelId))
            {
                var modelEntry = await _modelLookupService.LookupModelAsync("ecobee", serialModelId, cancellationToken).ConfigureAwait(false);
                if (modelEntry != null)
                {
                    modelName = modelEntry.ModelName;
                    deviceType = modelEntry.DeviceType ?? "Thermostat";
                    _logger.LogDebug("Resolved ecobee model from serial {Serial} -> {Id} to {Name}",
                        device.SerialNumber, serialModelId, modelName);
                }
            }
        }

        // Fallback to normalizing the device.Model field if still not found
        if (string.IsNullOrEmpty(modelName))
        {
            modelName = NormalizeModelName(device.Model);
        }

        return new VendorDeviceInfo(
            null, // Vendor set by service
            modelName,
            deviceType,
            device.FirmwareVersion,
            device.SerialNumber,
            GetRoomName(device, mdnsProperties),
            null
        );
    }

    /// <summary>
    /// Extracts and translates serial number prefix to model identifier.
    /// Example: 53xxxxxx → EB-STATE6P
    /// </summary>
    private static string? ExtractModelFromSerialNumber(string serialNumber)
    {
        // The length guard keeps Substring(0, 2) in range. Example: "53xxxxxx" gives prefix "53",
        // which maps to "EB-STATE6P". Unknown prefixes return null.
        if (string.IsNullOrEmpty(serialNumber) || serialNumber.Length < 2)
        {
            return null;
        }

        // If serial already starts with EB-, use it directly
        if (serialNumber.StartsWith("EB-", StringComparison.OrdinalIgnoreCase))
        {
            return serialNumber;
        }

        // Extract first 2 chars (prefix like "53" from "53xxxxxx")
        var prefix = serialNumber.Substring(0, 2);

        // Map known prefixes to model identifiers
        return prefix switch
        {
            "53" => "EB-STATE6P",    // ecobee6 Pro
            "42" => "EB-STATE6L",    // ecobee6 Lite
            "44" => "EB-STATE6",     // ecobee6
            "52" => "EB-STATE5",     // ecobee E5
            "51" => "EB-STATE4",     // ecobee4
            "41" => "EB-STATE3LT",   // ecobee3 lite
            "31" => "EB-STATE3",     // ecobee3
            _ => null
        };
    }

    /// <summary>
    /// Extract ecobee model identifier from device properties
    /// </summary>
    private static string? ExtractModelIdentifier(Device device, IReadOnlyDictionary<string, string>? mdnsProperties)
    {
        // Try to extract from mDNS properties first
        if (mdnsProperties != null)
        {
            // Check common mDNS keys for model identification
            var modelKeys = new[] { "model", "md", "pid", "product_id", "modelid" };
            foreach (var key in modelKeys)
            {
                if (mdnsProperties.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
                {
                    // Check if it looks like an ecobee model ID
                    if (value.StartsWith("EB-", StringComparison.OrdinalIgnoreCase) ||
                        value.StartsWith("ECB", StringComparison.OrdinalIgnoreCase))
                    {
                        return value;
                    }
                }
            }
        }

        // Try device.Model field
        if (!string.IsNullOrEmpty(device.Model))
        {
            // Check if it looks like an ecobee model ID
            if (device.Model.StartsWith("EB-", StringComparison.OrdinalIgnoreCase) ||
                device.Model.StartsWith("ECB", StringComparison.OrdinalIgnoreCase))
            {
                return device.Model;
            }
        }

        // Try device.SerialNumber field - ecobee sometimes puts model ID in serial number
        if (!string.IsNullOrEmpty(device.SerialNumber))
        {
            // Only an "EB-" prefix counts here, unlike the Model check above, which also accepts
            // "ECB".
            if (device.SerialNumber.StartsWith("EB-", StringComparison.OrdinalIgnoreCase))
            {
                return device.SerialNumber;
            }
        }

        return null;
    }

    /// <summary>
    /// Never returns null or empty. Missing input gives "ecobee Thermostat", and unrecognised text
    /// is returned unchanged.
    /// </summary>
    private static string NormalizeModelName(string? model)
    {
        if (string.IsNullOrEmpty(model))
            return "ecobee Thermostat";

        // Keep "ecobee Smart Thermostat" names as they are
        if (model.StartsWith("ecobee Smart Thermostat", StringComparison.OrdinalIgnoreCase))
            return model;

        // If model starts with "ECB" and contains more info, keep it
        if (model.StartsWith("ECB", StringComparison.OrdinalIgnoreCase))
        {
            // Case-insensitive: "ecb601" also maps to the Lite name. Other ECB codes pass through
            // with their original casing.
            return model.ToUpperInvariant() == "ECB601"
                ? "ecobee Smart Thermostat Lite"
                : model;
        }

        // Check for ecobee3 with variations
        if (model.Equals("ecobee3", StringComparison.OrdinalIgnoreCase))
            return "ecobee3";

        if (model.Contains("lite", StringComparison.OrdinalIgnoreCase))
        {
            // Any "3" in the text counts, e.g. "ecobee3 Lite" gives "ecobee3 lite" and "Smart
            // Lite" gives "ecobee lite".
            return model.Contains("3") ? "ecobee3 lite" : "ecobee lite";
        }

        if (model.Equals("ecobee4", StringComparison.OrdinalIgnoreCase))
            return "ecobee4";

        return model;
    }

    /// <summary>
    /// The mDNS name is dropped if it is generic or looks like a hardware ID. DeviceName is
    /// filtered only for hardware IDs, so a generic DeviceName can still be returned.
    /// </summary>
    private static string? GetRoomName(Device device, IReadOnlyDictionary<string, string>? mdnsProperties)
    {
        // Try mDNS properties first
        if (mdnsProperties != null)
        {
            if (mdnsProperties.TryGetValue("home_name", out var homeName) && !string.IsNullOrEmpty(homeName))
                return homeName;
        }

        // Try mDNS name, but filter out generic or hardware ID names
        if (!string.IsNullOrEmpty(device.MdnsName))
        {
            var name = device.MdnsName;

            // Filter out generic/useless names
            if (!name.StartsWith("ecobee", StringComparison.OrdinalIgnoreCase) &&
                !name.Contains("thermostat", StringComparison.OrdinalIgnoreCase) &&
                !IsHardwareId(name))
            {
                return name;
            }
        }

        // Try device name, but filter out hardware IDs and generic names
        if (!string.IsNullOrEmpty(device.DeviceName) && !IsHardwareId(device.DeviceName))
            return device.DeviceName;

        return null;
    }

    /// <summary>
    /// Detects if a name looks like a hardware-generated ID rather than a user-friendly name.
    /// </summary>
    private static bool IsHardwareId(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;

        // ecobee serial numbers like "6631536692" or "78C36283A17E"
        // UUIDs like "12F36A2D-4C2C-4D62-BFD8-8386E452A217"
        // MAC addresses like "84:32:EA:0C:81:C8"

        if (name.Contains(':') && name.Length >= 17)
            return true; // Likely MAC address

        // A 36-character UUID passes the 32 minimum.
        if (name.Contains('-') && name.Length >= 32)
            return true; // Likely UUID

        // Check for hex-like strings (many uppercase letters/digits with no lowercase)
        if (name.Length >= 8 && name.All(c => char.IsUpper(c) || char.IsDigit(c) || c == '-' || c == '_'))
            return true;

        return false;
    }

    public IEnumerable<DeviceUrl> GetUrls(string ipAddress, Device device, IReadOnlySet<int> openPorts)
    {
        // ecobee thermostats don't expose web interfaces
        yield break;
    }
}
