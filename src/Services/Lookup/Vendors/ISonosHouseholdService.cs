namespace Perceptron.Services.Lookup.Vendors;

/// <summary>
/// Service to discover Sonos additional household devices via UPnP/SOAP
/// </summary>
public interface ISonosHouseholdService
{
    /// <summary>
    /// Discovers all Sonos household devices and their CurrentProductCategory using UPnP
    /// </summary>
    /// <param name="anyKnownSonosIp">Any known Sonos device IP in the household</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Dictionary mapping MAC address to CurrentProductCategory (e.g., "S25" for roam_2)</returns>
    Task<IReadOnlyDictionary<string, SonosDeviceData>> GetHouseholdDataAsync(
        string anyKnownSonosIp,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears the cached household topology data to force fresh discovery
    /// </summary>
    void ClearCache();
}
