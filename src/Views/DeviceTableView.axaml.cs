/*
 * Copies the single value under the data grid's current cell to the clipboard on Ctrl+C or Meta+C.
 * The current column's header text chooses which property of the selected device is copied.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Perceptron.Helpers;
using Perceptron.Models;

namespace Perceptron.Views;

public partial class DeviceTableView : UserControl
{
    public DeviceTableView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Meta is checked alongside Control so the Command key on macOS also triggers the copy; any
    /// other key combination falls through untouched.
    /// </summary>
    private async void OnDataGridKeyDown(object? sender, KeyEventArgs e)
    {
        // Handle Ctrl+C to copy selected cell only
        if (e.Key == Key.C && (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta)))
        {
            if (DeviceGrid.CurrentColumn != null)
            {
                var selectedItem = DeviceGrid.SelectedItem as Device;
                if (selectedItem != null)
                {
                    // A column with no header becomes "", which matches no case below and yields
                    // an empty value.
                    var columnHeader = DeviceGrid.CurrentColumn.Header?.ToString() ?? "";
                    string cellValue = columnHeader switch
                    {
                        "IP Address" => selectedItem.IpAddress,
                        "Device Name" => selectedItem.DeviceName ?? "",
                        "MAC Address" => selectedItem.MacAddress,
                        "Vendor" => selectedItem.Vendor ?? "",
                        "DNS" => selectedItem.DnsName ?? "",
                        "mDNS" => selectedItem.MdnsName ?? "",
                        "Model" => selectedItem.Model ?? "",
                        _ => ""
                    };

                    // Empty or unmapped values copy nothing and leave the event unhandled.
                    if (!string.IsNullOrEmpty(cellValue))
                    {
                        await ClipboardHelper.SetTextAsync(cellValue);
                        e.Handled = true;
                    }
                }
            }
        }
    }
}
