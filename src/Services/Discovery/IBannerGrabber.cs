using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Interface for banner grabbing service.
/// </summary>
public interface IBannerGrabber
{
    /// <summary>
    /// Grabs banners from all open ports on a device.
    /// </summary>
    /// <param name="device">The device to grab banners from.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of service banners.</returns>
    Task<List<ServiceBanner>> GrabBannersAsync(
        Device device,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Grabs a banner from a specific port.
    /// </summary>
    /// <param name="ipAddress">IP address of the device.</param>
    /// <param name="port">Port number.</param>
    /// <param name="serviceName">Name of the service.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Service banner or null if no banner received.</returns>
    Task<ServiceBanner?> GrabBannerAsync(
        string ipAddress,
        int port,
        string serviceName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Infers operating system from collected banners.
    /// </summary>
    /// <param name="banners">Collection of service banners.</param>
    /// <returns>Inferred OS name or null if undetermined.</returns>
    string? InferOperatingSystem(IEnumerable<ServiceBanner> banners);
}
