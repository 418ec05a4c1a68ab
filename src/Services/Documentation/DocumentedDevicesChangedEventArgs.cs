/*
 * Carries the device list sent with each DevicesChanged notification.
 */
namespace Perceptron.Services.Documentation;

using Perceptron.Models.Documentation;

public class DocumentedDevicesChangedEventArgs : EventArgs
{
	public required IReadOnlyList<DocumentedDevice> Devices { get; init; }
}
