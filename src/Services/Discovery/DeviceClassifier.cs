using System.Text.Json;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Guesses a device's type from its vendor, model, mDNS name and services, OS and SNMP description, then
/// from its open ports. The types are those the IP profiles sort devices by.
/// </summary>
public class DeviceClassifier : IDeviceClassifier
{
    // Words looked for in the device's data, strongest first.
    private static readonly (string Type, int Confidence, string[] Words)[] Rules =
    [
        ("EV Charger", 90, ["Tesla", "Wall Connector"]),
        ("Energy Monitor", 90, ["Sense Labs"]),
        ("Printer", 90, ["_ipp._tcp", "_printer._tcp", "_pdl-datastream._tcp", "Printer", "LaserJet"]),
        ("NAS", 90, ["Synology", "QNAP", "DiskStation"]),
        ("Speaker", 85, ["Sonos", "_sonos._tcp"]),
        ("Streaming Media Player", 85, ["Roku", "Chromecast", "_googlecast._tcp", "Apple TV", "AppleTV"]),
        ("Thermostat", 85, ["ecobee", "Nest Labs", "Thermostat"]),
        ("Access Point", 85, ["Ruckus", "Access Point"]),
        ("Firewall", 80, ["SonicWall", "Fortinet", "pfSense", "Firewall"]),
        ("Router", 80, ["Router", "MikroTik"]),
        ("Switch", 80, ["Switch"]),
        ("Camera", 80, ["Camera", "Hikvision", "_rtsp._tcp"]),
        ("Computer", 70, ["Windows", "MacBook", "iMac", "_rfb._tcp"]),
    ];

    // Ports that point to a type when no word did.
    private static readonly (int Port, string Type, int Confidence)[] PortRules =
    [
        (9100, "Printer", 70), (631, "Printer", 60), (554, "Camera", 60), (3389, "Computer", 70),
        (5900, "Computer", 50), (445, "Computer", 50), (22, "Server", 50),
    ];

    public (string type, int confidence) Classify(Device device)
    {
        var text = string.Join(" | ", device.Vendor, device.Model, device.MdnsName, device.Services, device.DetectedOS, device.SnmpSysDescr);
        foreach (var (type, confidence, words) in Rules)
        {
            if (words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase)))
                return (type, confidence);
        }

        var ports = GetOpenPorts(device);
        foreach (var (port, type, confidence) in PortRules)
        {
            if (ports.Contains(port))
                return (type, confidence);
        }
        return ("Unknown", 0);
    }

    public void ApplyClassification(Device device)
    {
        // A type set with no confidence came from an enricher or a vendor profile and is kept.
        if (!string.IsNullOrEmpty(device.DeviceType) && device.ClassificationConfidence == 0)
            return;

        var (type, confidence) = Classify(device);
        if (confidence == 0)
            return;
        device.DeviceType = type;
        device.ClassificationConfidence = confidence;
    }

    private static HashSet<int> GetOpenPorts(Device device)
    {
        try
        {
            return string.IsNullOrWhiteSpace(device.OpenPorts)
                ? []
                : (JsonSerializer.Deserialize(device.OpenPorts, PortScanJsonContext.Default.ListOpenPort) ?? []).Select(p => p.Port).ToHashSet();
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
