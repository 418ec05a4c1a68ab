using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for querying SNMP information from network devices.
/// </summary>
public interface ISnmpScanner
{
    /// <summary>
    /// Queries SNMP for device information via credential fallback.
    /// </summary>
    /// <param name="ipAddress">The IP address of the device.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>SNMP device information or null if unavailable.</returns>
    Task<SnmpDeviceInfo?> GetSystemInfoAsync(string ipAddress, CancellationToken ct = default);

    /// <summary>
    /// Checks if a device supports SNMP with any credential set.
    /// </summary>
    /// <param name="ipAddress">The IP address to check.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if SNMP is available.</returns>
    Task<bool> IsSnmpAvailableAsync(string ipAddress, CancellationToken ct = default);
}
