namespace Perceptron.Models;

/// <summary>
/// Represents a completed scan session for history tracking
/// </summary>
public class ScanSession
{
    public int Id { get; set; }
    /// <summary>
    /// Times are stored as text, not DateTime, and EndTime may be null.
    /// </summary>
    public string StartTime { get; set; } = string.Empty;
    public string? EndTime { get; set; }
    public int DevicesFound { get; set; }
    public string InterfaceName { get; set; } = string.Empty;
    public string SubnetRange { get; set; } = string.Empty;
}
