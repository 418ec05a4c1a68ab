namespace Perceptron.Services.Discovery;

/// <summary>
/// Interface for TCP port scanning service.
/// </summary>
public interface IPortScanner
{
    /// <summary>
    /// Scans common ports on an IP address.
    /// </summary>
    /// <param name="ipAddress">The IP address to scan.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Port scan result with open and closed ports.</returns>
    Task<PortScanResult> ScanAsync(
        string ipAddress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a specific port is open.
    /// </summary>
    /// <param name="ipAddress">The IP address to check.</param>
    /// <param name="port">The port number.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if port is open, false if closed or timeout.</returns>
    Task<bool> IsPortOpenAsync(
        string ipAddress,
        int port,
        CancellationToken cancellationToken = default);
}
