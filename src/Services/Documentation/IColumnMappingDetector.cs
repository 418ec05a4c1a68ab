using Perceptron.Models.Documentation;

namespace Perceptron.Services.Documentation;

/// <summary>
/// Service for auto-detecting Google Sheet column mappings from header text.
/// Enables importing from existing spreadsheets with varying column layouts.
/// </summary>
public interface IColumnMappingDetector
{
    /// <summary>
    /// Detects column mappings from a row of header text.
    /// </summary>
    /// <param name="headerRow">Header text values (one per column, may be null or empty for unused columns).</param>
    /// <returns>Detection result with confidence score and detected columns.</returns>
    ColumnMappingResult DetectMappings(List<string> headerRow);
}
