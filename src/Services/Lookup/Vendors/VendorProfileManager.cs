using System.Text.Json;
using Perceptron.Models;

namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Picks the profile for a device: the registered profiles are tried from the highest priority down
/// (registration order among equals), and BasicProfile takes any device none of them matches. Without
/// mDNS properties from the caller, the device's stored Properties JSON is used.
/// </summary>
public class VendorProfileManager : IVendorProfileManager
{
    private readonly List<IVendorProfile> _profiles;
    private readonly BasicProfile _basicProfile = new();

    public VendorProfileManager(IEnumerable<IVendorProfile> profiles)
    {
        _profiles = profiles.OrderByDescending(p => p.Priority).ToList();
    }

    public IVendorProfile GetMatchingProfile(Device device, IReadOnlyDictionary<string, string>? mdnsProperties = null)
    {
        mdnsProperties ??= ReadProperties(device);
        return _profiles.FirstOrDefault(p => p.Matches(device.Vendor, device.Services, mdnsProperties)) ?? _basicProfile;
    }

    public Task<VendorDeviceInfo?> EnrichDeviceAsync(Device device, IReadOnlyDictionary<string, string>? mdnsProperties = null, CancellationToken cancellationToken = default)
    {
        mdnsProperties ??= ReadProperties(device);
        return GetMatchingProfile(device, mdnsProperties).EnrichAsync(device.IpAddress, device, mdnsProperties, cancellationToken);
    }

    public IEnumerable<DeviceUrl> GetVendorUrls(Device device, IReadOnlySet<int> openPorts) =>
        GetMatchingProfile(device).GetUrls(device.IpAddress, device, openPorts);

    private static Dictionary<string, string>? ReadProperties(Device device)
    {
        try
        {
            return string.IsNullOrWhiteSpace(device.Properties)
                ? null
                : JsonSerializer.Deserialize(device.Properties, PerceptronJsonContext.Default.DictionaryStringString);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// The fallback for devices no vendor profile matches: no vendor data, and a web link for each open
/// web port.
/// </summary>
public class BasicProfile : IVendorProfile
{
    private static readonly Dictionary<int, string> WebPorts = new()
    {
        [80] = "http", [443] = "https", [8080] = "http", [8443] = "https", [8000] = "http", [8008] = "http", [8888] = "http"
    };

    public string VendorName => "Generic";
    public int Priority => 0;

    public bool Matches(string vendor, string services, IReadOnlyDictionary<string, string>? mdnsProperties) => true;

    public Task<VendorDeviceInfo?> EnrichAsync(string ipAddress, Device device, IReadOnlyDictionary<string, string>? mdnsProperties = null, CancellationToken cancellationToken = default) =>
        Task.FromResult<VendorDeviceInfo?>(null);

    public IEnumerable<DeviceUrl> GetUrls(string ipAddress, Device device, IReadOnlySet<int> openPorts) =>
        openPorts.Where(WebPorts.ContainsKey).Order().Select(port => new DeviceUrl(
            port is 80 or 443 ? $"{WebPorts[port]}://{ipAddress}/" : $"{WebPorts[port]}://{ipAddress}:{port}/",
            port is 80 or 443 ? "Web Interface" : $"Web Interface ({port})"));
}
