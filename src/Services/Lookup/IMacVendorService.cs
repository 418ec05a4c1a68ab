using System.Net.NetworkInformation;

namespace Perceptron.Services.Lookup;

/// <summary>
/// Service for looking up MAC address vendor information from OUI (Organizationally Unique Identifier) data.
/// Uses the SQLite database with caching and automatic database paths for production and test environments.
/// </summary>
public interface IMacVendorService
{
    /// <summary>
    /// Gets the vendor/organization name for a given MAC address.
    /// Uses in-memory caching and async database queries.
    /// </summary>
    /// <param name="macAddress">MAC address to look up</param>
    /// <returns>Vendor name or null/unknown if not found</returns>
    string GetVendor(string macAddress);

    /// <summary>
    /// Gets the vendor/organization name for a given MAC address.
    /// </summary>
    /// <param name="macAddress">MAC address to look up</param>
    /// <returns>Vendor name or null/unknown if not found</returns>
    string GetVendor(PhysicalAddress macAddress);

    /// <summary>
    /// Reloads the vendor database and clears the cache.
    /// </summary>
    void ReloadDatabase();
}
