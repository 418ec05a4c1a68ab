using CommunityToolkit.Mvvm.ComponentModel;
using Perceptron.Models.Firewall;
using Perceptron.Models.Documentation;
using Perceptron.Models.IPAM;

namespace Perceptron.Models.Comparison;

/// <summary>
/// Represents the comparison result for a single device across scan, reservations, and documentation.
/// </summary>
public partial class DeviceComparisonResult : ObservableObject
{
    /// <summary>
    /// MAC address (normalized, used as unique identifier)
    /// </summary>
    [ObservableProperty]
    private string _macAddress = string.Empty;
    
    /// <summary>
    /// Device from network scan (null if not currently online)
    /// </summary>
    [ObservableProperty]
    private Device? _scannedDevice;
    
    /// <summary>
    /// DHCP reservation from OPNsense (null if no reservation)
    /// </summary>
    [ObservableProperty]
    private DhcpReservation? _reservation;
    
    /// <summary>
    /// Record from documentation spreadsheet (null if not documented)
    /// </summary>
    [ObservableProperty]
    private DocumentedDevice? _documentedDevice;
    
    /// <summary>
    /// Matched device profile from JSON (null if no profile)
    /// </summary>
    [ObservableProperty]
    private DeviceProfile? _matchedProfile;
    
    /// <summary>
    /// Overall comparison status
    /// </summary>
    [ObservableProperty]
    private ComparisonStatus _status = ComparisonStatus.NewDevice;
    
    /// <summary>
    /// List of discrepancies found (for issues view)
    /// </summary>
    [ObservableProperty]
    private List<string> _discrepancies = new();
    
    /// <summary>
    /// Suggested IP address (from reservation, stored profile, or DHCP range)
    /// </summary>
    [ObservableProperty]
    private string? _suggestedIp;
    
    /// <summary>
    /// Suggested device name (from scan, profile, or reservation)
    /// </summary>
    [ObservableProperty]
    private string? _suggestedName;
    
    /// <summary>
    /// Is this row selected for bulk action?
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
    
    /// <summary>
    /// Is this device currently being synced to DHCP?
    /// </summary>
    [ObservableProperty]
    private bool _isSyncing;

    #region Display Helpers (for DataGrid binding)

    /// <summary>
    /// Name to display in the list, prioritizing actual discovered names over generic terms.
    /// </summary>
    public string ScannedName
    {
        get
        {
            // With no scanned device this is empty, so BestName falls through to the reservation
            // and documentation names.
            if (ScannedDevice == null) return string.Empty;
            
            // Priority: DeviceName > MdnsName > DnsName > UpnpName > SmbName > SnmpSysName
            if (!string.IsNullOrEmpty(ScannedDevice.DeviceName)) return ScannedDevice.DeviceName;
            // Each source is used only when every higher-priority name is null or empty. A
            // whitespace-only name still counts as present and stops the search.
            if (!string.IsNullOrEmpty(ScannedDevice.MdnsName)) return ScannedDevice.MdnsName;
            if (!string.IsNullOrEmpty(ScannedDevice.DnsName)) return ScannedDevice.DnsName;
            if (!string.IsNullOrEmpty(ScannedDevice.UpnpName)) return ScannedDevice.UpnpName;
            if (!string.IsNullOrEmpty(ScannedDevice.SmbName)) return ScannedDevice.SmbName;
            if (!string.IsNullOrEmpty(ScannedDevice.SnmpSysName)) return ScannedDevice.SnmpSysName;
            
            return string.Empty;
        }
    }
    
    /// <summary>
    /// IP from scan (if currently detected)
    /// </summary>
    public string ScannedIp => ScannedDevice?.IpAddress ?? string.Empty;
    
    /// <summary>
    /// Device type from scan
    /// </summary>
    public string ScannedType => ScannedDevice?.DeviceType ?? string.Empty;
    
    /// <summary>
    /// Vendor from scan
    /// </summary>
    public string ScannedVendor => ScannedDevice?.Vendor ?? string.Empty;
    
    /// <summary>
    /// IP from reservation
    /// </summary>
    public string ReservedIp => Reservation?.IpAddress ?? string.Empty;
    
    /// <summary>
    /// Name from reservation
    /// </summary>
    public string ReservationName => Reservation?.Name ?? string.Empty;
    
    /// <summary>
    /// IP from documentation (if different)
    /// </summary>
    public string DocumentedIp => DocumentedDevice?.IpAddress ?? string.Empty;
    
    /// <summary>
    /// Name from documentation
    /// </summary>
    public string DocumentedName => DocumentedDevice?.Name ?? string.Empty;
    
    /// <summary>
    /// Display string for status column
    /// </summary>
    public string StatusDisplay => Status switch
    {
        ComparisonStatus.Ok => "✓ OK",
        ComparisonStatus.NoReservation => "⚠️ No Reservation",
        ComparisonStatus.NotDocumented => "⚠️ Not Documented",
        ComparisonStatus.IpMismatch => "🔴 IP Mismatch",
        ComparisonStatus.NewDevice => "⚠️ New Device",
        ComparisonStatus.Stale => "⚪ Stale",
        ComparisonStatus.Unmanaged => "⚠️ Unmanaged",
        ComparisonStatus.MacMismatch => "🔴 MAC Mismatch",
        ComparisonStatus.MultipleIssues => "🔴 Multiple Issues",
        _ => "?"
    };
    
    /// <summary>
    /// Best name to display (prioritizes actual usage/discovery names over MAC/OUI).
    /// </summary>
    public string BestName
    {
        // Order: scanned name, reservation name, documented name, then MAC address. Example: an
        // offline device with reservation name "printer-2" and documented name "Front Printer"
        // shows "printer-2".
        get
        {
            if (!string.IsNullOrEmpty(ScannedName)) return ScannedName;
            if (!string.IsNullOrEmpty(ReservationName)) return ReservationName;
            if (!string.IsNullOrEmpty(DocumentedName)) return DocumentedName;
            // This is the last resort, so a row with no names at all still shows something unique.
            // It can still be empty when MacAddress was never set.
            return MacAddress;
        }
    }
    
    /// <summary>
    /// Best device type (prioritize scan, then documentation)
    /// </summary>
    public string BestDeviceType
    {
        get
        {
            // A scanned type always wins over the documented one. A reservation has no type to
            // fall back on.
            if (!string.IsNullOrEmpty(ScannedType)) return ScannedType;
            // The null-conditional check ensures DocumentedDevice is non-null when the return
            // runs.
            if (!string.IsNullOrEmpty(DocumentedDevice?.DeviceType)) return DocumentedDevice.DeviceType;
            return string.Empty;
        }
    }
    
    /// <summary>
    /// Whether this device has any data (not empty row)
    /// </summary>
    public bool HasAnyData => ScannedDevice != null || Reservation != null || DocumentedDevice != null;
    
    /// <summary>
    /// Whether this device needs attention (not OK, not Stale for filtering purposes)
    /// </summary>
    public bool NeedsAttention => Status != ComparisonStatus.Ok && Status != ComparisonStatus.Stale;

    #endregion
}
