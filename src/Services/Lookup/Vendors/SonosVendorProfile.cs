using Perceptron.Models;

namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Matches on the vendor string or the Sonos mDNS service. Model, firmware, serial and room come from the
/// household data any speaker serves on /support/review. The priority is above Apple's, because Sonos
/// speakers also advertise AirPlay TXT keys that the Apple profile matches on.
/// </summary>
public class SonosVendorProfile : IVendorProfile
{
    private readonly ISonosHouseholdService _householdService;

    public SonosVendorProfile(ISonosHouseholdService householdService)
    {
        _householdService = householdService;
    }

    public string VendorName => "Sonos";
    public int Priority => 25;

    public bool Matches(string vendor, string services, IReadOnlyDictionary<string, string>? mdnsProperties) =>
        (!string.IsNullOrEmpty(vendor) && vendor.Contains("sonos", StringComparison.OrdinalIgnoreCase)) ||
        (!string.IsNullOrEmpty(services) && services.Contains("_sonos._tcp", StringComparison.OrdinalIgnoreCase));

    public async Task<VendorDeviceInfo?> EnrichAsync(string ipAddress, Device device, IReadOnlyDictionary<string, string>? mdnsProperties = null, CancellationToken cancellationToken = default)
    {
        // The household service returns null on any failure, so this never throws.
        var household = await _householdService.GetHouseholdDataAsync(ipAddress, cancellationToken).ConfigureAwait(false);
        if (household == null || !household.TryGetValue(ipAddress, out var speaker))
        {
            return null;
        }

        return new VendorDeviceInfo(
            null,
            SonosHouseholdService.MapSeriesIdToModel(speaker.SeriesId),
            "Speaker",
            speaker.SoftwareVersion,
            speaker.SerialNumber,
            speaker.ZoneName,
            null);
    }

    public IEnumerable<DeviceUrl> GetUrls(string ipAddress, Device device, IReadOnlySet<int> openPorts)
    {
        yield return new DeviceUrl($"http://{ipAddress}:1400/status", "Sonos Status");
        yield return new DeviceUrl($"http://{ipAddress}:1400/support/review", "Sonos Support");
    }
}
