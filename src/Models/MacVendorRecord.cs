/*
 * Binds the JSON fields macPrefix and vendorName, and either stays null if missing.
 */
using System.Text.Json.Serialization;

namespace Perceptron.Models;

public class MacVendorRecord
{
    [JsonPropertyName("macPrefix")]
    public string MacPrefix { get; set; }

    [JsonPropertyName("vendorName")]
    public string VendorName { get; set; }
}
