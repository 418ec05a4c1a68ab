using System.Text.Json;
using System;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Perceptron.Models;

/// <summary>
/// Network device model with observable properties for MVVM data binding.
/// Uses CommunityToolkit.Mvvm for automatic property change notifications.
///
/// Property Attributes:
/// - [ObservableProperty]: Generates public property with change notification
/// - _fieldName: Private backing field for the generated property
/// - Property names must be PascalCase (IpAddress not ipAddress)
/// </summary>
public partial class Device : ObservableObject
{
    // Core properties
    /// <summary>
    /// IP address of the device.
    /// </summary>
    [ObservableProperty]
    private string _ipAddress = string.Empty; // Initialized to empty, not null

    /// <summary>Computed property for proper IP sorting (returns uint)</summary>
    public uint IpSortKey
    {
        get
        {
            // Anything other than four dot-separated parts, such as an IPv6 address or an empty
            // string, gets key 0 and so sorts ahead of every parsed address.
            var parts = IpAddress.Split('.');
            if (parts.Length != 4) return 0;

            // Any non-numeric part also gives key 0 rather than a partial key.
            if (!uint.TryParse(parts[0], out var a) ||
                !uint.TryParse(parts[1], out var b) ||
                !uint.TryParse(parts[2], out var c) ||
                !uint.TryParse(parts[3], out var d))
                return 0;

            return (a << 24) | (b << 16) | (c << 8) | d;
        }
    }

    [ObservableProperty]
    private string _macAddress = string.Empty;

    [ObservableProperty]
    private string _deviceName = string.Empty;

    [ObservableProperty]
    private string _vendor = string.Empty;

    [ObservableProperty]
    private string _model = string.Empty;

    [ObservableProperty]
    private string _deviceType = string.Empty;

    // Advanced properties
    [ObservableProperty]
    private string _dnsName = string.Empty;

    [ObservableProperty]
    private string _mdnsName = string.Empty;

    [ObservableProperty]
    private string _upnpName = string.Empty;

    [ObservableProperty]
    private int _status;

    /// <summary>
    /// Both timestamps default to the UTC time when the object is created.
    /// </summary>
    [ObservableProperty]
    private DateTime _firstSeen = DateTime.UtcNow;

    [ObservableProperty]
    private DateTime _lastSeen = DateTime.UtcNow;

    [ObservableProperty]
    private string _selectedNameSource = "Auto";

    // Enhanced fingerprinting properties
    [ObservableProperty]
    private string _services = string.Empty;

    [ObservableProperty]
    private string _properties = string.Empty;

    [ObservableProperty]
    private string _openPorts = string.Empty;

    // Name resolution data
    [ObservableProperty]
    private string _rawDiscoveryData = string.Empty;

    [ObservableProperty]
    private string _nameCandidates = string.Empty;

    // Service banners and OS detection
    [ObservableProperty]
    private string _serviceBanners = string.Empty;

    [ObservableProperty]
    private string _detectedOS = string.Empty;

    [ObservableProperty]
    private string _firmwareVersion = string.Empty;

    [ObservableProperty]
    private int _classificationConfidence;

    // SNMP fingerprinting properties
    [ObservableProperty]
    private string _serialNumber = string.Empty;

    // SMB fingerprinting properties
    [ObservableProperty]
    private string _smbName = string.Empty;

    [ObservableProperty]
    private string _smbDomain = string.Empty;

    // SNMP system information
    [ObservableProperty]
    private string _snmpSysDescr = string.Empty;

    [ObservableProperty]
    private string _snmpSysName = string.Empty;

    [ObservableProperty]
    private string _snmpSysLocation = string.Empty;

    [ObservableProperty]
    private string _snmpUptime = string.Empty;

    // Switch port information (JSON data)
    [ObservableProperty]
    private string _switchPort = string.Empty;

    /// <summary>Gets a user-friendly display string for the switch port information</summary>
    public string SwitchPortDisplay
    {
        get
        {
            if (string.IsNullOrEmpty(SwitchPort))
                return string.Empty;

            try
            {
                // The JSON is parsed again on every read; the result is not cached.
                var switchPortInfo = JsonSerializer.Deserialize(SwitchPort, SwitchPortJsonContext.Default.SwitchPortInfo);
                if (switchPortInfo == null)
                    return string.Empty;

                // A switch name is shown only with a port name; a switch name without a port gives
                // an empty label.
                if (!string.IsNullOrEmpty(switchPortInfo.SwitchName) && !string.IsNullOrEmpty(switchPortInfo.PortName))
                    return $"{switchPortInfo.SwitchName}:{switchPortInfo.PortName}";
                else if (!string.IsNullOrEmpty(switchPortInfo.PortName))
                    return switchPortInfo.PortName;

                return string.Empty;
            }
            catch
            {
                // Malformed JSON gives an empty label instead of an exception escaping a getter
                // that bindings read.
                return string.Empty;
            }
        }
    }
}
