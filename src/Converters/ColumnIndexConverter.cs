using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Perceptron.Converters;

/// <summary>
/// Maps a column index to the position of its entry in the column options, whose first entry is
/// "(Not mapped)": index -1 shows entry 0, index 0 entry 1, and back.
/// </summary>
public class ColumnIndexConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int index ? index + 1 : 0;

    /// <summary>
    /// Entry 0 and no selection (-1) both give -1, "not mapped".
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int selected && selected > 0 ? selected - 1 : -1;
}
