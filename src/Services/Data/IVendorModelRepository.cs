using Perceptron.Models;

namespace Perceptron.Services.Data;

/// <summary>
/// Repository interface for vendor model lookup operations.
/// </summary>
public interface IVendorModelRepository
{
    /// <summary>
    /// Looks up a vendor model by vendor and model identifier.
    /// </summary>
    /// <param name="vendor">The vendor name.</param>
    /// <param name="modelIdentifier">The model identifier to search for.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Matching vendor model entry, or null if not found.</returns>
    Task<VendorModelEntry?> GetByModelIdentifierAsync(string vendor, string modelIdentifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all model entries for a specific vendor.
    /// </summary>
    /// <param name="vendor">The vendor name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Collection of model entries for the vendor.</returns>
    Task<IReadOnlyList<VendorModelEntry>> GetByVendorAsync(string vendor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches for a matching model using various strategies.
    /// </summary>
    /// <param name="vendor">The vendor name.</param>
    /// <param name="modelIdentifier">The model identifier or name to match.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Best matching entry, or null if no match found.</returns>
    Task<VendorModelEntry?> FindMatchingModelAsync(string vendor, string modelIdentifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts or updates a vendor model entry.
    /// </summary>
    /// <param name="entry">The entry to save.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task InsertOrUpdateAsync(VendorModelEntry entry, CancellationToken cancellationToken = default);

    /// <summary>
    /// Bulk inserts vendor model entries (for database population).
    /// </summary>
    /// <param name="entries">The entries to insert.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task BulkInsertAsync(IEnumerable<VendorModelEntry> entries, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes all entries for a specific vendor.
    /// </summary>
    /// <param name="vendor">The vendor name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task DeleteByVendorAsync(string vendor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the last updated timestamp for a vendor's data.
    /// </summary>
    /// <param name="vendor">The vendor name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Last updated timestamp, or null if never updated.</returns>
    Task<string?> GetLastUpdatedAsync(string vendor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the total count of entries for a vendor.
    /// </summary>
    /// <param name="vendor">The vendor name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Count of entries.</returns>
    Task<int> GetCountAsync(string vendor, CancellationToken cancellationToken = default);
}
