using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for discovering active network interfaces on the system.
/// </summary>
public interface INetworkInterfaceService
{
    /// <summary>
    /// Gets all active network interfaces that are suitable for scanning.
    /// </summary>
    /// <returns>Collection of network interfaces with IP configuration.</returns>
    Task<IEnumerable<NetworkInterfaceInfo>> GetNetworkInterfacesAsync();

    /// <summary>
    /// Gets the primary network interface (typically the first wired adapter).
    /// </summary>
    /// <returns>Primary network interface information.</returns>
    Task<NetworkInterfaceInfo?> GetPreferredInterfaceAsync();

    /// <summary>
    /// Refreshes the cached list of network interfaces.
    /// </summary>
    /// <returns>Updated network interface list.</returns>
    Task<IEnumerable<NetworkInterfaceInfo>> RefreshInterfacesAsync();
}
