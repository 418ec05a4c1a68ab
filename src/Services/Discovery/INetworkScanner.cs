using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for scanning network segments to discover active devices.
/// </summary>
public interface INetworkScanner
{
    /// <summary>
    /// Scans the specified network interface for devices.
    /// </summary>
    /// <param name="networkInterface">Network interface to scan.</param>
    /// <param name="progress">Optional progress reporting.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of discovered devices as DiscoveredDevice.</returns>
    Task<IEnumerable<DiscoveredDevice>> ScanAsync(
        NetworkInterfaceInfo networkInterface,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Raised when a device is discovered during scanning.
    /// </summary>
    event EventHandler<DiscoveredDevice>? DeviceDiscovered;

    /// <summary>
    /// Whether scanning is currently in progress.
    /// </summary>
    bool IsScanning { get; }
}
