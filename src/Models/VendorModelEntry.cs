namespace Perceptron.Models;

/// <summary>
/// Row of the VendorModels table: a vendor's model identifier and its friendly name.
/// </summary>
public class VendorModelEntry
{
    public int Id { get; set; }
    public string Vendor { get; set; } = string.Empty;
    public string ModelIdentifier { get; set; } = string.Empty;
    public string ModelName { get; set; } = string.Empty;
    public string? DeviceType { get; set; }
    public string? Notes { get; set; }
    public bool? IsDiscontinued { get; set; }
    public string LastUpdated { get; set; } = string.Empty;
}
