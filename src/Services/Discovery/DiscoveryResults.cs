namespace Perceptron.Services.Discovery;

/// <summary>
/// Names a device reported over SMB.
/// </summary>
public record SmbInfo(string? ComputerName, string? Domain);

/// <summary>
/// An open TCP port with the service usually behind it.
/// </summary>
public class OpenPort
{
    public int Port { get; set; }
    public string Protocol { get; set; } = "TCP";
    public string ServiceName { get; set; } = string.Empty;
}

/// <summary>
/// Result of a port scan of one host.
/// </summary>
public class PortScanResult
{
    public string IpAddress { get; set; } = string.Empty;
    public List<OpenPort> OpenPorts { get; set; } = new();
    public TimeSpan Duration { get; set; }
}

/// <summary>
/// What OvrC knows of a scanned device, stored under "ovrc" in RawDiscoveryData.
/// </summary>
public class OvrCDeviceEnrichmentData
{
    public OvrCEnrichmentInfo? Ovrc { get; set; }
}

public class OvrCEnrichmentInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Model { get; set; }
    public string? Manufacturer { get; set; }
    public string? LocationId { get; set; }
    public string? DeviceType { get; set; }
}
