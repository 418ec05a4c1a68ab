using Perceptron.Models;

namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Matches on the vendor string. A QNAP device is a NAS; its model, when known, comes from the UPnP
/// description already read into Device.Model. QTS answers on 8080 (HTTP) and 443 (HTTPS).
/// </summary>
public class QnapNasVendorProfile : IVendorProfile
{
    public string VendorName => "QNAP";
    public int Priority => 25;

    public bool Matches(string vendor, string services, IReadOnlyDictionary<string, string>? mdnsProperties) =>
        !string.IsNullOrEmpty(vendor) && vendor.Contains("qnap", StringComparison.OrdinalIgnoreCase);

    public Task<VendorDeviceInfo?> EnrichAsync(string ipAddress, Device device, IReadOnlyDictionary<string, string>? mdnsProperties = null, CancellationToken cancellationToken = default) =>
        Task.FromResult<VendorDeviceInfo?>(new VendorDeviceInfo(null, string.IsNullOrEmpty(device.Model) ? "QNAP NAS" : device.Model, "NAS"));

    public IEnumerable<DeviceUrl> GetUrls(string ipAddress, Device device, IReadOnlySet<int> openPorts)
    {
        yield return new DeviceUrl($"http://{ipAddress}:8080/", "QTS");
        yield return new DeviceUrl($"https://{ipAddress}/", "QTS (HTTPS)");
    }
}
