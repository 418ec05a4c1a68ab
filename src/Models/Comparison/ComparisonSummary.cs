namespace Perceptron.Models.Comparison;

/// <summary>
/// Summary statistics for a scan vs documentation comparison.
/// Used to populate the dashboard health cards.
/// </summary>
public class ComparisonSummary
{
    /// <summary>
    /// Total devices across all sources
    /// </summary>
    public int TotalDevices { get; set; }
    
    /// <summary>
    /// Devices that are OK (in sync)
    /// </summary>
    public int OkCount { get; set; }
    
    /// <summary>
    /// Devices with no reservation
    /// </summary>
    public int NoReservationCount { get; set; }
    
    /// <summary>
    /// Devices not documented
    /// </summary>
    public int NotDocumentedCount { get; set; }
    
    /// <summary>
    /// Devices with IP mismatch
    /// </summary>
    public int IpMismatchCount { get; set; }
    
    /// <summary>
    /// New devices (not in any system)
    /// </summary>
    public int NewDeviceCount { get; set; }
    
    /// <summary>
    /// Stale/offline devices
    /// </summary>
    public int StaleCount { get; set; }
    
    /// <summary>
    /// Timestamp of the comparison
    /// </summary>
    public DateTime ComparedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Total count that need attention (not OK or Stale)
    /// </summary>
    public int NeedingAttentionCount => NoReservationCount + NotDocumentedCount + IpMismatchCount + NewDeviceCount;
    
    /// <summary>
    /// Count of devices found in scan
    /// </summary>
    public int ScannedCount { get; set; }
    
    /// <summary>
    /// Count of DHCP reservations
    /// </summary>
    public int ReservationCount { get; set; }
    
    /// <summary>
    /// Count of documented devices
    /// </summary>
    public int DocumentedCount { get; set; }
}
