namespace Perceptron.Models;

/// <summary>
/// Status of a network scan operation.
/// </summary>
public enum ScanStatus
{
    /// <summary>
    /// No scan in progress.
    /// </summary>
    Idle,

    /// <summary>
    /// Populating ARP cache from network (ping sweep phase).
    /// </summary>
    PopulatingCache,

    /// <summary>
    /// Reading ARP cache entries (active device discovery).
    /// </summary>
    ReadingCache,

    /// <summary>
    /// Performing port scanning and service detection.
    /// </summary>
    Scanning,

    /// <summary>
    /// Scan completed successfully.
    /// </summary>
    Complete,

    /// <summary>
    /// Scan was cancelled by user.
    /// </summary>
    Cancelled,

    /// <summary>
    /// Scan failed due to an error.
    /// </summary>
    Error
}
