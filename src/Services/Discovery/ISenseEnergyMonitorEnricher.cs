using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for enriching devices with Sense Energy Monitor data.
/// Sense devices have DeviceType=Energy_Monitor and manufacturer="Sense Labs".
/// </summary>
public interface ISenseEnergyMonitorEnricher
{
    /// <summary>
    /// Checks if a device is a Sense Energy Monitor.
    /// </summary>
    /// <param name="device">Device to check.</param>
    /// <returns>True if device is a Sense Energy Monitor, false otherwise.</returns>
    bool IsSenseDevice(Device device);

    /// <summary>
    /// Enriches a device with Sense Energy Monitor information.
    /// </summary>
    /// <param name="device">Device to enrich.</param>
    void EnrichDevice(Device device);
}
