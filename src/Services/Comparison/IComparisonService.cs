using Perceptron.Models;
using Perceptron.Models.Comparison;
using Perceptron.Models.Documentation;
using Perceptron.Models.Firewall;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Perceptron.Services.Comparison;

/// <summary>
/// Interface for comparison service.
/// </summary>
public interface IComparisonService
{
    /// <summary>
    /// Compares scanned devices against DHCP reservations and documented devices.
    /// </summary>
    /// <param name="scannedDevices">Devices found during network scan.</param>
    /// <param name="reservations">DHCP reservations from firewall.</param>
    /// <param name="documentedDevices">Devices from documentation provider.</param>
    /// <returns>Comparison results for each device.</returns>
    Task<List<DeviceComparisonResult>> CompareAsync(
        IEnumerable<Device> scannedDevices,
        IEnumerable<DhcpReservation> reservations,
        IEnumerable<DocumentedDevice> documentedDevices);

    /// <summary>
    /// Gets summary counts for comparison results.
    /// </summary>
    /// <param name="results">Comparison results.</param>
    /// <returns>Summary with counts per status.</returns>
    ComparisonSummary GetSummary(IEnumerable<DeviceComparisonResult> results);

    /// <summary>
    /// Filters results by status.
    /// </summary>
    /// <param name="results">Comparison results.</param>
    /// <param name="statuses">Statuses to include.</param>
    /// <returns>Filtered results.</returns>
    IEnumerable<DeviceComparisonResult> FilterByStatus(
        IEnumerable<DeviceComparisonResult> results,
        params ComparisonStatus[] statuses);

    /// <summary>
    /// Gets devices that need attention (not OK).
    /// </summary>
    /// <param name="results">Comparison results.</param>
    /// <returns>Results with non-OK status.</returns>
    IEnumerable<DeviceComparisonResult> GetNeedingAttention(IEnumerable<DeviceComparisonResult> results);

    /// <summary>
    /// Normalizes a MAC address to XX:XX:XX:XX:XX:XX format (uppercase, colon-separated).
    /// </summary>
    /// <param name="macAddress">MAC address in any format.</param>
    /// <returns>Normalized MAC address.</returns>
    string NormalizeMacAddress(string macAddress);

    /// <summary>
    /// Compares two MAC addresses (case-insensitive, format-agnostic).
    /// </summary>
    /// <param name="mac1">First MAC address.</param>
    /// <param name="mac2">Second MAC address.</param>
    /// <returns>True if addresses match.</returns>
    bool MacAddressesMatch(string mac1, string mac2);
}
