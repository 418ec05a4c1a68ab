/*
 * Holds one prefix-to-vendor row, with string properties defaulting to empty rather than null.
 */
namespace Perceptron.Models;

public class MacVendorEntry
{
    public int Id { get; set; }

    public string Prefix { get; set; } = string.Empty;

    public string VendorName { get; set; } = string.Empty;

    public string LastUpdated { get; set; } = string.Empty;
}
