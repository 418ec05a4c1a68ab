/*
 * Turns a hex color string into a brush for bindings, falling back to the green #4CAF50 brush when
 * the value is null, empty, not a string, or fails to parse.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Perceptron.Converters;

/// <summary>
/// Converts a hex color string (e.g. "#FF5733") to an Avalonia SolidColorBrush.
/// </summary>
public class HexToColorConverter : IValueConverter
{
    public static HexToColorConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string hex && !string.IsNullOrEmpty(hex))
        {
            try
            {
                // A new brush is built on each call; Color.Parse throws on malformed text, and the
                // catch below turns that into the fallback color.
                return new SolidColorBrush(Color.Parse(hex));
            }
            catch
            {
                return new SolidColorBrush(Color.Parse("#4CAF50"));
            }
        }
        return new SolidColorBrush(Color.Parse("#4CAF50"));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
