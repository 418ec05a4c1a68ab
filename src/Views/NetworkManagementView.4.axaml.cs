/*
 * Code-behind for the network management view: the constructor loads its XAML through
 * AvaloniaXamlLoader, and a pointer-press handler hands a text block's text to the operating
 * system shell, logging a warning instead of throwing when that fails.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Perceptron.Models;
using Perceptron.Models.Comparison;
using Perceptron.Services;
using Perceptron.Services.DHCP;
using Perceptron.Services.Switches.CiscoIOS;
using Perceptron.ViewModels;

namespace Perceptron.Views;

public partial class NetworkManagementView : UserControl
{
    public NetworkManagementView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void FirewallUrl_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Other senders and empty text are ignored.
        if (sender is SelectableTextBlock textBlock && !string.IsNullOrEmpty(textBlock.Text))
        {
            try
            {
                // With UseShellExecute true the OS chooses the handler, so an http URL opens in
                // the default browser rather than being run as an executable.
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
