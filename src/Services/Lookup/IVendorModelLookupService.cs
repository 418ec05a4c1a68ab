using Perceptron.Models;

namespace Perceptron.Services.Lookup;
/// <summary>
/// Unified service for looking up vendor model information from any supported vendor database
/// </summary>
public interface IVendorModelLookupService
{
    /// <summary>
    /// Look up model by identifier from any vendor database
    /// </summary>
    /// <param name="vendor">Vendor name (e.g., "Apple", "Roku")</param>
    /// <param name="modelIdentifier">The model identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>VendorModelEntry if found, null otherwise</returns>
    Task<VendorModelEntry> LookupModelAsync(string vendor, string modelIdentifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if vendor database needs updating
    /// </summary>
    /// <param name="vendor">Vendor name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if update is needed</returns>
    Task<bool> ShouldUpdateAsync(string vendor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update database for specific vendor
    /// </summary>
    /// <param name="vendor">Vendor name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if update succeeded</returns>
    Task<bool> UpdateDatabaseAsync(string vendor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Initialize vendor database if needed
    /// </summary>
    /// <param name="vendor">Vendor name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task InitializeIfNeededAsync(string vendor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get count of entries for vendor
    /// </summary>
    /// <param name="vendor">Vendor name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<int> GetCountAsync(string vendor, CancellationToken cancellationToken = default);
}
