using Perceptron.Models;

namespace Perceptron.Services.Search;

/// <summary>
/// Service for searching devices in the collection
/// </summary>
public interface IDeviceSearchService
{
    /// <summary>
    /// Search for devices matching the query across all specified fields.
    /// Returns devices ordered by relevance score (highest first).
    /// </summary>
    /// <param name="devices">Collection of devices to search</param>
    /// <param name="query">Search query string</param>
    /// <returns>Tuple of (Device, Score) ordered by descending score</returns>
    IEnumerable<(Device Device, int Score)> Search(IEnumerable<Device> devices, string query);

    /// <summary>
    /// Filter devices to only those matching the query, preserving original order.
    /// Use this for list filtering where relevance order is not needed.
    /// </summary>
    /// <param name="devices">Collection of devices to search</param>
    /// <param name="query">Search query string</param>
    /// <returns>Filtered devices in original order</returns>
    IEnumerable<Device> Filter(IEnumerable<Device> devices, string query);
}
