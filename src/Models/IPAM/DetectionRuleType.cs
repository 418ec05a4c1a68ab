namespace Perceptron.Models.IPAM;

/// <summary>
/// Types of detection rules for profile matching.
/// </summary>
public enum DetectionRuleType
{
    /// <summary>Match by device vendor name (contains).</summary>
    Vendor,

    /// <summary>Match by device type (e.g., Server, Desktop, IoT).</summary>
    DeviceType,

    /// <summary>Match by device model name (contains).</summary>
    Model,

    /// <summary>Match by mDNS service type (e.g., _http._tcp).</summary>
    MdnsService,

    /// <summary>Match by mDNS TXT record key-value pair.</summary>
    MdnsTxt,

    /// <summary>Match by UPnP device type URN.</summary>
    UpnpDeviceType,

    /// <summary>Match by UPnP manufacturer name.</summary>
    UpnpManufacturer,

    /// <summary>Match by MAC address prefix (OUI, e.g., 00:11:22).</summary>
    MacPrefix,

    /// <summary>Match by open port number.</summary>
    OpenPort,

    /// <summary>Match by hostname pattern (regex).</summary>
    Hostname
}
