namespace Perceptron.Models;

/// <summary>
/// SDDP device information discovered via SDDP protocol
/// </summary>
public record SddpDeviceInfo(
	string IpAddress,
	string? DeviceName,
	string? Manufacturer,
	string? Model,
	string? DeviceType,
	string? Driver)
{
	/// <summary>
	/// Creates an empty SDDP device info with just the IP
	/// </summary>
	public static SddpDeviceInfo Empty(string ipAddress) =>
		new(ipAddress, null, null, null, null, null);
}
