namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// One speaker of a Sonos household, as its /support/review page reports it.
/// </summary>
public record SonosDeviceData(string ZoneName, string IpAddress, string MacAddress, string SerialNumber, string SoftwareVersion, string HardwareVersion, string SeriesId);
