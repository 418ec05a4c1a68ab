using System.Threading.Tasks;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service interface for enriching devices with OvrC data.
/// </summary>
public interface IOvrCEnricher
{
    /// <summary>
    /// Enriches devices with data from OvrC.
    /// Returns immediately with cached data, refreshes in background.
    /// </summary>
    /// <param name="devices">Devices to enrich.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Task that completes when initial enrichment is done.</returns>
    Task EnrichDevicesAsync(IEnumerable<Device> devices, CancellationToken ct = default);
}
