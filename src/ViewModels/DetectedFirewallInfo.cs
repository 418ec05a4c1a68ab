/*
 * Holds a detected firewall's IP address and vendor, giving a combined label for display while
 * plain string conversion yields only the address.
 */
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Threading;
using System.Net.NetworkInformation;
using Perceptron.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using Perceptron.Models;
using System.Collections.Concurrent;
using Avalonia.Media;
using Avalonia.Interactivity;

namespace Perceptron.ViewModels;

public class DetectedFirewallInfo
{
    public string IpAddress { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string DisplayName => $"{IpAddress} ({Vendor})";

    public override string ToString() => IpAddress;
}
