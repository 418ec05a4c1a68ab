using Perceptron.Models;

namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Matches on the vendor string. A Synology device is a NAS; its model, when known, comes from the UPnP
/// description already read into Device.Model. DSM answers on 5000 (HTTP) and 5001 (HTTPS).
/// </summary>
public class SynologyNasVendorProfile : IVendorProfile
{
    public string VendorName => "Synology";
    public int Priority => 25;

    public bool Matches(string vendor, string services, IReadOnlyDictionary<string, string>? mdnsProperties) =>
        !string.IsNullOrEmpty(vendor) && vendor.Contains("synology", StringComparison.OrdinalIgnoreCase);

    public Task<VendorDeviceInfo?> EnrichAsync(string ipAddress, Device device, IReadOnlyDictionary<string, string>? mdnsProperties = null, CancellationToken cancellationToken = default) =>
        Task.FromResult<VendorDeviceInfo?>(new VendorDeviceInfo(null, string.IsNullOrEmpty(device.Model) ? "Synology NAS" : device.Model, "NAS"));

    public IEnumerable<DeviceUrl> GetUrls(string ipAddress, Device device, IReadOnlySet<int> openPorts)
    {
        yield return new DeviceUrl($"http://{ipAddress}:5000/", "DSM");
        yield return new DeviceUrl($"https://{ipAddress}:5001/", "DSM (HTTPS)");
    }
}
