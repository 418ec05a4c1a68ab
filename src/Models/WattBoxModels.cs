/*
 * Holds the outlet and message data read from a WattBox device and is serialized through the
 * source-generated OvrC context. Each property carries an explicit JSON name, so renaming a
 * property keeps the wire format.
 */
using System.Text.Json.Serialization;

namespace Perceptron.Models
{
    /// <summary>
    /// Represents WattBox outlet information from STATUS? response
    /// </summary>
    public class WattBoxOutlet
    {
        [JsonPropertyName("number")]
        public int Number { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Absent fields deserialize to zero, to null or to the empty-string defaults. Under the
        /// context's WhenWritingNull setting, a null OutletMethod or State is omitted from the
        /// output.
        /// </summary>
        [JsonPropertyName("outletMethod")]
        public string? OutletMethod { get; set; }

        [JsonPropertyName("state")]
        public string? State { get; set; }

        [JsonPropertyName("amperage")]
        public double Amperage { get; set; }

        [JsonPropertyName("powerOnDelay")]
        public int PowerOnDelay { get; set; }
    }

    /// <summary>
    /// Represents a message returned by a WattBox device
    /// </summary>
    public class WattBoxMessage
    {
        [JsonPropertyName("code")]
        public int Code { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        [JsonPropertyName("title")]
        public string Title { get; set; } = "";
    }
}
