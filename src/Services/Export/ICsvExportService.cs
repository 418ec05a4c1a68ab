using Perceptron.Models;

namespace Perceptron.Services.Export;

/// <summary>
/// Interface for exporting devices to CSV format.
/// </summary>
public interface ICsvExportService
{
    /// <summary>
    /// Exports a collection of devices to CSV format.
    /// </summary>
    /// <param name="devices">Devices to export.</param>
    /// <returns>CSV content as string.</returns>
    string ExportDevicesToCsv(IEnumerable<DeviceEntity> devices);

    /// <summary>
    /// Exports devices to a file asynchronously.
    /// </summary>
    /// <param name="devices">Devices to export.</param>
    /// <param name="filePath">Path to save CSV file.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if export succeeded.</returns>
    Task<bool> ExportDevicesToFileAsync(
        IEnumerable<DeviceEntity> devices,
        string filePath,
        CancellationToken cancellationToken = default);
}
