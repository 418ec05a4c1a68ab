using System.Net;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for GSA-style DNS name resolution.
/// Uses multiple resolution strategies with timeout handling.
/// </summary>
public interface IDnsLookupService
{
    /// <summary>
    /// Performs reverse DNS lookup to get hostname from IP address.
    /// Returns null if lookup times out or fails (NOT the IP address).
    /// </summary>
    /// <param name="ip">IP address to resolve.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Resolved hostname or null if not found/timeout.</returns>
    Task<string?> ReverseLookupAsync(IPAddress ip, CancellationToken cancellationToken = default);
}
