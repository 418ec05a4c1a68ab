using System.Text.Json.Serialization;

namespace Perceptron.Models.Documentation.GoogleSheets;

// Source generation for the Sheets values the provider reads and writes.
[JsonSerializable(typeof(GoogleSheetsValueRange))]
internal partial class DocumentationJsonContext : JsonSerializerContext
{
}
