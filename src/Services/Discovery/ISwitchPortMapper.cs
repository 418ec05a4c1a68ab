using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Interface for discovering MAC-to-port mappings from switches.
/// </summary>
public interface ISwitchPortMapper
{
    /// <summary>
    /// Discovers port mappings from the specified switches.
    /// </summary>
    Task<List<SwitchPortMapping>> DiscoverMappingsAsync(
        IEnumerable<string> switchIps,
        IEnumerable<Device> devices,
        CancellationToken ct = default);
}
