using System;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;

namespace Perceptron.Converters;

/// <summary>
/// Converts a <c>string[]</c> row value into a compact single-line string for DataGrid cells.
/// Truncates long cells and joins with pipe separators.
/// </summary>
public class PreviewRowConverter : IValueConverter
{
    public static readonly PreviewRowConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string[] row)
        {
            // Cells over 20 characters keep 17 and gain "...", so every shown cell is at most 20
            // characters.
            var converted = row.Select(cell =>
                string.IsNullOrEmpty(cell) ? "" : (cell.Length > 20 ? cell.Substring(0, 17) + "..." : cell));
            return string.Join(" | ", converted);
        }
        // Any value other than a string array, including null, shows as an empty cell.
        return string.Empty;
    }

    /// <summary>
    /// One-way display only; two-way bindings on this converter throw.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
