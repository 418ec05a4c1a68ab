/*
 * Data shapes for Google Sheets JSON requests and responses, read and written by System.Text.Json,
 * whose JsonPropertyName attributes map each property to the camelCase field name in the payload.
 * A value range carries cell data as rows. Update and append responses report how much was
 * written, and the append response nests an update response for its counts.
 */
using System.Text.Json.Serialization;

namespace Perceptron.Models.Documentation.GoogleSheets;

/// <summary>
/// Request to update a range of cells
/// </summary>
public class GoogleSheetsRange
{
    [JsonPropertyName("range")]
    public string Range { get; set; } = string.Empty;
}

/// <summary>
/// Value range response from Google Sheets API
/// </summary>
public class GoogleSheetsValueRange
{
    [JsonPropertyName("range")]
    public string Range { get; set; } = string.Empty;
    
    /// <summary>
    /// Defaults to "ROWS", so each inner list of Values is read as one row unless the payload says
    /// otherwise.
    /// </summary>
    [JsonPropertyName("majorDimension")]
    public string MajorDimension { get; set; } = "ROWS";
    
    /// <summary>
    /// Outer list per row, inner list per cell; cells are object because the JSON may hold strings,
    /// numbers or booleans. Stays null when the payload omits the property.
    /// </summary>
    [JsonPropertyName("values")]
    public List<List<object>>? Values { get; set; }
}

/// <summary>
/// Response from update operations
/// </summary>
public class GoogleSheetsUpdateResponse
{
    [JsonPropertyName("spreadsheetId")]
    public string SpreadsheetId { get; set; } = string.Empty;
    
    [JsonPropertyName("updatedRange")]
    public string UpdatedRange { get; set; } = string.Empty;
    
    [JsonPropertyName("updatedRows")]
    public int UpdatedRows { get; set; }
    
    [JsonPropertyName("updatedColumns")]
    public int UpdatedColumns { get; set; }
    
    [JsonPropertyName("updatedCells")]
    public int UpdatedCells { get; set; }
}

/// <summary>
/// Response from append operations
/// </summary>
public class GoogleSheetsAppendResponse
{
    [JsonPropertyName("spreadsheetId")]
    public string SpreadsheetId { get; set; } = string.Empty;
    
    [JsonPropertyName("tableRange")]
    public string TableRange { get; set; } = string.Empty;
    
    /// <summary>
    /// Reuses the update response shape for the rows, columns and cells written; null if the
    /// payload has no updates object.
    /// </summary>
    [JsonPropertyName("updates")]
    public GoogleSheetsUpdateResponse? Updates { get; set; }
}
