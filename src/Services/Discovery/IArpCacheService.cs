using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for reading the system ARP cache to discover active devices.
/// </summary>
public interface IArpCacheService
{
    /// <summary>
    /// Gets devices from the system ARP cache.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Devices from ARP cache.</returns>
    Task<IEnumerable<DiscoveredDevice>> GetCachedDevicesAsync(CancellationToken ct = default);
}
