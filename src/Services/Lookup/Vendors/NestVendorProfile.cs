using Perceptron.Models;

namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Matches on the vendor string or the Nest mDNS service. The model code (from the mDNS TXT keys or
/// Device.Model) is resolved through the vendor model catalog; the room is the mDNS friendly name.
/// </summary>
public class NestVendorProfile : IVendorProfile
{
    private readonly IVendorModelLookupService _modelLookupService;

    public NestVendorProfile(IVendorModelLookupService modelLookupService)
    {
        _modelLookupService = modelLookupService;
    }

    public string VendorName => "Nest";
    public int Priority => 25;

    public bool Matches(string vendor, string services, IReadOnlyDictionary<string, string>? mdnsProperties) =>
        (!string.IsNullOrEmpty(vendor) && vendor.Contains("nest", StringComparison.OrdinalIgnoreCase)) ||
        (!string.IsNullOrEmpty(services) && services.Contains("_nest._tcp", StringComparison.OrdinalIgnoreCase));

    public async Task<VendorDeviceInfo?> EnrichAsync(string ipAddress, Device device, IReadOnlyDictionary<string, string>? mdnsProperties = null, CancellationToken cancellationToken = default)
    {
        var modelCode = new[] { "model", "md", "mdl" }
            .Select(key => mdnsProperties?.GetValueOrDefault(key))
            .FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? device.Model;

        // The lookup reports failures as "not found", so this never throws.
        var entry = await _modelLookupService.LookupModelAsync("nest", modelCode, cancellationToken).ConfigureAwait(false);
        return new VendorDeviceInfo(
            null,
            entry?.ModelName ?? (string.IsNullOrEmpty(modelCode) ? null : modelCode),
            entry?.DeviceType,
            null,
            null,
            mdnsProperties?.GetValueOrDefault("fn"),
            null);
    }

    public IEnumerable<DeviceUrl> GetUrls(string ipAddress, Device device, IReadOnlySet<int> openPorts)
    {
        // Nest devices are managed from the cloud app and have no local web interface
        yield break;
    }
}
