using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for enriching device data after discovery is complete.
/// Handles mDNS resolution, website validation, and other non-blocking operations.
/// </summary>
public interface IPostDiscoveryEnricher
{
    /// <summary>
    /// Enriches all devices with delayed data (mDNS, websites, etc.).
    /// Runs in background without blocking the main discovery flow.
    /// </summary>
    /// <param name="devices">Devices to enrich.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task EnrichAllAsync(IEnumerable<Device> devices, CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs only the immediate enrichers (Apple, SMB, OvrC, etc.) and skips slow network operations.
    /// This allows names to show immediately while mDNS/Tesla/UPnP/websites run in background.
    /// </summary>
    /// <param name="devices">Devices to enrich.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task EnrichAllImmediateAsync(IEnumerable<Device> devices, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enriches a single device with fast lookups only (OvrC, Apple model, SMB).
    /// This is used for lazy enrichment when the Manufacturer view tab is visited.
    /// </summary>
    /// <param name="device">Device to enrich.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task EnrichDeviceAsync(Device device, CancellationToken cancellationToken = default);
}
