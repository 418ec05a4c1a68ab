/*
 * Lets a user edit a device's name and IP address in a modal window: SetInitialValues fills and
 * focuses the fields, and the Save or Cancel handler records the outcome and closes. Callers read
 * Confirmed, then the trimmed DeviceName and IpAddress that only Save sets.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Perceptron.Views;

/// <summary>
/// Modal dialog for editing device name and IP address.
/// </summary>
public partial class EditDeviceDialog : Window
{
    public string? DeviceName { get; private set; }
    public string? IpAddress { get; private set; }
    /// <summary>
    /// Defaults to false, so closing the window any other way than Save reads as cancelled.
    /// </summary>
    public bool Confirmed { get; private set; }

    public EditDeviceDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Sets initial values for the dialog fields.
    /// </summary>
    public void SetInitialValues(string name, string ip, string? mac = null)
    {
        DeviceNameTextBox.Text = name;
        IpAddressTextBox.Text = ip;
        // Selecting the whole name lets the first keystroke replace it.
        DeviceNameTextBox.SelectAll();
        DeviceNameTextBox.Focus();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        Confirmed = true;
        // A null Text leaves DeviceName null, and surrounding whitespace is dropped.
        DeviceName = DeviceNameTextBox.Text?.Trim();
        IpAddress = IpAddressTextBox.Text?.Trim();
        Close();
    }
}
