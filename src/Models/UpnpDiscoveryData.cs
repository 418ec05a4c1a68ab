namespace Perceptron.Models;

/// <summary>
/// Result payload for UPnP SSDP devices.
/// </summary>
public class UpnpDiscoveryData
{
    /// <summary>
    /// UPnP device metadata parsed from the device description XML.
    /// </summary>
    public UpnpDeviceInfo Upnp { get; set; }
}

/// <summary>
/// Parsed subset of a UPnP device description XML.
/// All fields may be null — many devices omit optional fields.
/// </summary>
public class UpnpDeviceInfo
{
    /// <summary>Human-readable device name.</summary>
    public string FriendlyName { get; set; }

    /// <summary>Manufacturer name.</summary>
    public string Manufacturer { get; set; }

    /// <summary>UPnP model name.</summary>
    public string ModelName { get; set; }

    /// <summary>UPnP model number.</summary>
    public string ModelNumber { get; set; }

    /// <summary>UPnP device serial number.</summary>
    public string SerialNumber { get; set; }

    /// <summary>Location URL that served this description.</summary>
    public string LocationUrl { get; set; }
}
