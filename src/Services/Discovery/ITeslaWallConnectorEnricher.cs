using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Interface for Tesla Wall Connector enrichment.
/// </summary>
public interface ITeslaWallConnectorEnricher
{
    /// <summary>
    /// Checks if a device is a Tesla Wall Connector.
    /// </summary>
    /// <param name="device">The device to check.</param>
    /// <returns>True if the device is a Tesla Wall Connector; otherwise, false.</returns>
    bool IsTeslaDevice(Device device);

    /// <summary>
    /// Gets device information from a Tesla Wall Connector.
    /// </summary>
    /// <param name="ipAddress">The IP address of the Wall Connector.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Tesla device information or null if not available.</returns>
    Task<TeslaWallConnectorInfo?> GetDeviceInfoAsync(string ipAddress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enriches a device with Tesla Wall Connector information.
    /// </summary>
    /// <param name="device">The device to enrich.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task EnrichDeviceAsync(Device device, CancellationToken cancellationToken = default);
}
