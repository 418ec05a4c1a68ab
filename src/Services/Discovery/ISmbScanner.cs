namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for gathering SMB (Server Message Block) information from Windows devices.
/// </summary>
public interface ISmbScanner
{
    /// <summary>
    /// Queries SMB information from a device.
    /// </summary>
    /// <param name="ipAddress">The IP address of the device.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>SMB information or null if unavailable.</returns>
    Task<SmbInfo?> GetSmbInfoAsync(
        string ipAddress,
        CancellationToken cancellationToken = default);
}
