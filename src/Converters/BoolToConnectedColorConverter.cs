using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Perceptron.Converters;

/// <summary>
/// Converts a boolean IsConnected value to a connection indicator color.
/// true → Green (connected), false → Red (disconnected).
/// </summary>
public class BoolToConnectedColorConverter : IValueConverter
{
    private static readonly SolidColorBrush ConnectedBrush = new(Color.FromRgb(0x4C, 0xAF, 0x50));  // Green
    private static readonly SolidColorBrush DisconnectedBrush = new(Color.FromRgb(0xF4, 0x43, 0x36)); // Red

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed true gives green. Null, false or any non-bool value shows red.
        return value is true ? ConnectedBrush : DisconnectedBrush;
    }

    /// <summary>
    /// This converter is one-way only, so it must not be used in a TwoWay binding.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
