using Perceptron.Models;

namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Matches on the vendor string or the Lutron mDNS service. A Lutron device is a lighting bridge; its
/// system type and firmware come from the SYSTYPE and CODEVER TXT keys of that service.
/// </summary>
public class LutronVendorProfile : IVendorProfile
{
    public string VendorName => "Lutron";
    public int Priority => 25;

    public bool Matches(string vendor, string services, IReadOnlyDictionary<string, string>? mdnsProperties) =>
        (!string.IsNullOrEmpty(vendor) && vendor.Contains("lutron", StringComparison.OrdinalIgnoreCase)) ||
        (!string.IsNullOrEmpty(services) && services.Contains("_lutron._tcp", StringComparison.OrdinalIgnoreCase));

    public Task<VendorDeviceInfo?> EnrichAsync(string ipAddress, Device device, IReadOnlyDictionary<string, string>? mdnsProperties = null, CancellationToken cancellationToken = default)
    {
        var systemType = mdnsProperties?.GetValueOrDefault("SYSTYPE");
        return Task.FromResult<VendorDeviceInfo?>(new VendorDeviceInfo(
            null,
            string.IsNullOrEmpty(systemType) ? "Lutron Bridge" : $"Lutron {systemType}",
            "Lighting Bridge",
            mdnsProperties?.GetValueOrDefault("CODEVER")));
    }

    public IEnumerable<DeviceUrl> GetUrls(string ipAddress, Device device, IReadOnlySet<int> openPorts)
    {
        yield return new DeviceUrl($"http://{ipAddress}/", "Lutron Bridge");
    }
}
