using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace Perceptron.Views
{
    public partial class NetworkManagementView : UserControl
    {
        // Once the grid has loaded its columns exist, so CustomSortComparer can be
        // stamped on the IP-bearing columns without touching AXAML.
        // 'Loaded' re-fires whenever the control re-parents, so the assignment is
        // idempotent.
        public NetworkManagementView()
        {
            InitializeComponent();
            // The text block marks a press handled itself, so the link's handler takes handled presses too.
            FirewallUrl.AddHandler(PointerPressedEvent, FirewallUrl_PointerPressed, handledEventsToo: true);

            ComparisonGrid.Loaded += (_, _) =>
            {
                foreach (var column in ComparisonGrid.Columns)
                {
                    // Only string headers are matched, case-insensitively; a column whose header
                    // is any other object, or whose text differs from the set, keeps the grid's
                    // default text sort.
                    if (column.Header is string header && IpColumnHeaders.Contains(header))
                    {
                        // The grid hands a column's comparer whole rows, so each comparer reads
                        // its column's sort member from them.
                        column.CustomSortComparer = new IpAddressComparer(column.SortMemberPath);
                    }
                }
            };
        }

        // Headers that should compare as IPv4.
        private static readonly HashSet<string> IpColumnHeaders = new(StringComparer.OrdinalIgnoreCase)
        {
            "Scanned IP",
            "Reserved IP",
            "Documented IP",
            "Suggested IP"
        };

        /// <summary>
        /// Opens the clicked firewall address with the system's default handler; an empty or null text
        /// is ignored so nothing is launched.
        /// </summary>
        private void FirewallUrl_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is SelectableTextBlock textBlock && !string.IsNullOrEmpty(textBlock.Text))
            {
                try
                {
                    // UseShellExecute is required on .NET for a URL to be handed to the browser
                    // instead of being run as an executable.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = textBlock.Text,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Failed to open firewall URL in browser: {Url}", textBlock.Text);
                }
            }
        }
    }

    /// <summary>
    /// IComparer for sorting IP addresses as strings, read from the rows' property of that name.
    /// </summary>
    internal class IpAddressComparer : IComparer
    {
        private readonly string _propertyName;

        public IpAddressComparer(string propertyName) => _propertyName = propertyName;

        public int Compare(object? x, object? y)
        {
            var ipX = x?.GetType().GetProperty(_propertyName)?.GetValue(x) as string;
            var ipY = y?.GetType().GetProperty(_propertyName)?.GetValue(y) as string;

            var valueX = IpToSortableValue(ipX);
            var valueY = IpToSortableValue(ipY);

            return valueX.CompareTo(valueY);
        }

        private static long IpToSortableValue(string? ip)
        {
            // Blank cells sort last; non-string cells also land here because the as cast yields null.
            if (string.IsNullOrEmpty(ip)) return long.MaxValue;

            if (System.Net.IPAddress.TryParse(ip, out var address))
            {
                var bytes = address.GetAddressBytes();
                if (bytes.Length == 4)
                {
                    // Shifted as long so a first octet of 128 or more cannot go negative, as it would
                    // in an int.
                    return ((long)bytes[0] << 24) | ((long)bytes[1] << 16) | ((long)bytes[2] << 8) | bytes[3];
                }
            }

            // IPv6 and unparsable text sort after every IPv4 address but before blanks.
            return long.MaxValue - 1;
        }
    }
}
