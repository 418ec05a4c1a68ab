/*
 * Builds one filter criterion row in code and gives a comparer that sorts address strings
 * numerically. The row is a rounded border holding a horizontal panel of three text blocks: the
 * field name, the fixed word "contains" and the value. The field name and value are bound to the
 * row's data context, and the colours come from theme resources. The comparer maps each string to
 * a number and compares those numbers.
 */
using System;
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Microsoft.Extensions.DependencyInjection;
using Perceptron.Services.SnmpDhcp;
using Perceptron.ViewModels;

namespace Perceptron.Views;

/// <summary>
/// Network Management view for DHCP Document and Sync.
/// </summary>
public partial class NetworkManagementView : UserControl
{
    /// <summary>
    /// Builds a filter criterion row: field, "contains", value.
    /// </summary>
    private static Control BuildView(IServiceProvider? serviceProvider)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4),
            Margin = new Thickness(0, 2)
        };
        // Binding to the resource observable makes the background follow the resource if it
        // changes, instead of taking its value once.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("BackgroundSecondary"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        border.Child = panel;

        var fieldText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12
        };
        // This binding and the one on Value resolve against the inherited DataContext, so the row
        // shows whatever item it is given.
        fieldText.Bind(TextBlock.TextProperty, new Binding("FieldName"));
        fieldText.Bind(TextBlock.ForegroundProperty, fieldText.GetResourceObservable("TextPrimary"));
        panel.Children.Add(fieldText);

        var operatorText = new TextBlock
        {
            Text = "contains",
            FontSize = 12
        };
        operatorText.Bind(TextBlock.ForegroundProperty, operatorText.GetResourceObservable("TextSecondary"));
        panel.Children.Add(operatorText);

        var valueText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7)),
            FontFamily = new FontFamily("Cascadia Code, Consolas, monospace"),
            FontSize = 12
        };
        valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
        panel.Children.Add(valueText);

        return border;
    }
}

/// <summary>
/// IComparer for sorting IP addresses as strings.
/// </summary>
internal class IpAddressComparer : IComparer
{
    public static readonly IpAddressComparer Instance = new();

    public int Compare(object? x, object? y)
    {
        var ipX = x as string;
        var ipY = y as string;

        // A non-string argument becomes null through the cast and is ranked like an empty string.
        var valueX = IpToSortableValue(ipX);
        var valueY = IpToSortableValue(ipY);

        return valueX.CompareTo(valueY);
    }

    private static long IpToSortableValue(string? ip)
    {
        if (string.IsNullOrEmpty(ip)) return long.MaxValue;

        if (System.Net.IPAddress.TryParse(ip, out var address))
        {
            var bytes = address.GetAddressBytes();
            if (bytes.Length == 4)
            {
                return ((long)bytes[0] << 24) | ((long)bytes[1] << 16) | ((long)bytes[2] << 8) | bytes[3];
            }
        }

        // This puts IPv4 values first, then unparseable or IPv6 strings, then null or empty
        // strings at long.MaxValue. Entries in the same group compare equal.
        return long.MaxValue - 1;
    }
}
