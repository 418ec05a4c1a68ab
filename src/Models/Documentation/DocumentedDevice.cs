namespace Perceptron.Models.Documentation;

/// <summary>
/// Represents a device row from the documentation spreadsheet.
/// Used for comparing network scans against documented equipment.
/// </summary>
public class DocumentedDevice
{
    /// <summary>
    /// Row number in the spreadsheet (for reference)
    /// </summary>
    public int RowNumber { get; set; }
    
    /// <summary>
    /// Device name/description from the Name column
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// Device type (Desktop, Laptop, Printer, etc.)
    /// </summary>
    public string? DeviceType { get; set; }
    
    /// <summary>
    /// Physical location/room
    /// </summary>
    public string? Location { get; set; }
    
    /// <summary>
    /// MAC address from spreadsheet (may not match format)
    /// </summary>
    public string MacAddress { get; set; } = string.Empty;
    
    /// <summary>
    /// IP address from spreadsheet
    /// </summary>
    public string IpAddress { get; set; } = string.Empty;
    
    /// <summary>
    /// When the device was last seen (from spreadsheet)
    /// </summary>
    public DateTime? LastSeen { get; set; }
    
    /// <summary>
    /// Additional notes
    /// </summary>
    public string? Notes { get; set; }
    
    /// <summary>
    /// Device vendor/manufacturer
    /// </summary>
    public string? Vendor { get; set; }
    
    /// <summary>
    /// Model/product name
    /// </summary>
    public string? Model { get; set; }
    
    /// <summary>
    /// All raw column values from the spreadsheet row (header text -> cell value).
    /// Used to display documentation columns that don't map to existing properties.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> CustomFields { get; set; } = new();
}
