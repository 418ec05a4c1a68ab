/*
 * Immutable snapshots of a network scan's progress, each built by a static factory for one phase:
 * filling the ARP cache, reading it, probing hosts, then ending as complete, cancelled or failed.
 * Only the scanning, complete and cancelled factories set host counts, so PercentComplete stays 0
 * for the other phases. ScanErrorInfo rides along on failures to say whether the cause was
 * permissions and whether a retry with elevation makes sense.
 */
namespace Perceptron.Models;

/// <summary>
/// Details about a scan error
/// </summary>
public record ScanErrorInfo(
    string Message,
    bool IsPermissionError,
    bool CanRetryWithElevation);

/// <summary>
/// Represents progress during a network scan
/// </summary>
public class ScanProgress
{
    public int CurrentHost { get; init; }
    /// <summary>
    /// Guards PercentComplete: 50 of 200 hosts gives 25.0, while a total of 0 returns 0 instead of
    /// NaN.
    /// </summary>
    public int TotalHosts { get; init; }
    public int DevicesFound { get; init; }
    public ScanStatus Status { get; init; }
    public string? Message { get; init; }
    public ScanErrorInfo? ErrorInfo { get; init; }

    /// <summary>
    /// Percentage complete (0-100)
    /// </summary>
    public double PercentComplete => TotalHosts > 0
        ? (CurrentHost / (double)TotalHosts) * 100.0
        : 0;

    // Factory methods for common progress states
    public static ScanProgress PopulatingCache() => new()
    {
        Status = ScanStatus.PopulatingCache,
        Message = "Populating ARP cache..."
    };

    public static ScanProgress ReadingCache() => new()
    {
        Status = ScanStatus.ReadingCache,
        Message = "Reading ARP cache..."
    };

    /// <summary>
    /// Keeps the ReadingCache status; only Message and DevicesFound mark the cache pass as done.
    /// </summary>
    public static ScanProgress CacheComplete(int found) => new()
    {
        DevicesFound = found,
        Status = ScanStatus.ReadingCache,
        Message = $"Found {found} cached devices, scanning for more..."
    };

    public static ScanProgress Scanning(int current, int total, int found) => new()
    {
        CurrentHost = current,
        TotalHosts = total,
        DevicesFound = found,
        Status = ScanStatus.Scanning
    };

    /// <summary>
    /// Sets CurrentHost to total so the percentage reads 100 whenever total is above 0.
    /// </summary>
    public static ScanProgress Complete(int total, int found) => new()
    {
        CurrentHost = total,
        TotalHosts = total,
        DevicesFound = found,
        Status = ScanStatus.Complete,
        Message = $"Scan complete - {found} devices found"
    };

    public static ScanProgress Cancelled(int current, int total, int found) => new()
    {
        CurrentHost = current,
        TotalHosts = total,
        DevicesFound = found,
        Status = ScanStatus.Cancelled,
        Message = $"Scan cancelled - {found} devices found"
    };

    public static ScanProgress Error(string message) => new()
    {
        Status = ScanStatus.Error,
        Message = message
    };

    /// <summary>
    /// Copies the message across so Message is filled by either Error overload; only this one sets
    /// ErrorInfo.
    /// </summary>
    public static ScanProgress Error(ScanErrorInfo errorInfo) => new()
    {
        Status = ScanStatus.Error,
        Message = errorInfo.Message,
        ErrorInfo = errorInfo
    };
}
