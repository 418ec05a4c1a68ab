using Perceptron.Models;

namespace Perceptron.Services.Data;

/// <summary>
/// Repository interface for Apple device model lookup.
/// </summary>
public interface IAppleDeviceRepository
{
    /// <summary>
    /// Looks up an Apple device by model identifier.
    /// </summary>
    /// <param name="modelIdentifier">The model identifier to search for (case-insensitive).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Matching device entry, or null if not found.</returns>
    Task<AppleDeviceEntry?> GetByModelIdentifierAsync(string modelIdentifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts or updates an Apple device entry.
    /// </summary>
    /// <param name="entry">The device entry to save.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task InsertOrUpdateAsync(AppleDeviceEntry entry, CancellationToken cancellationToken = default);

    /// <summary>
    /// Bulk inserts Apple device entries (for database population).
    /// </summary>
    /// <param name="entries">The entries to insert.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task BulkInsertAsync(IEnumerable<AppleDeviceEntry> entries, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the last updated timestamp for Apple device data.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Last updated timestamp, or null if never updated.</returns>
    Task<string?> GetLastUpdatedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the total count of Apple device entries.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Count of entries.</returns>
    Task<int> GetCountAsync(CancellationToken cancellationToken = default);
}
