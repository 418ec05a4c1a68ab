/*
 * Holds the scanned devices, a filtered view of them, the selected row and the commands that act
 * on that row, for a device table bound from the UI. Devices is the source list; FilteredDevices
 * is either that same live collection or a list snapshot of search results, rebuilt by ApplyFilter
 * and again whenever Devices changes, using the last query stored in _currentSearchQuery.
 * Interface selection has no storage here and goes through getter and setter callbacks supplied by
 * SetInterfaceBindings. Every copy and navigate command reports its outcome through the
 * StatusMessage event. Dispose detaches the collection handler added in the constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Perceptron.Helpers;
using Perceptron.Models;
using Perceptron.Services.Search;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace Perceptron.ViewModels;

public partial class DeviceTableViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Kept in a field so Dispose can remove the same delegate instance; a new lambda in Dispose
    /// would not match, and the handler would stay attached.
    /// </summary>
    private readonly NotifyCollectionChangedEventHandler _devicesChangedHandler;

    /// <summary>
    /// Each change to the generated SelectedDevice property re-queries CanExecute on the listed
    /// commands, so they enable and disable with the selection.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyIpCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyMacCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyDeviceNameCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyVendorCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyDnsCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyMdnsCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyModelCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyMacAndNameCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyAllCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoToDeviceCommand))]
    private Device? _selectedDevice;

    [ObservableProperty]
    private bool _isScanning;

    private readonly IDeviceSearchService _searchService;
    /// <summary>
    /// The last query given to ApplyFilter; blank means unfiltered. RefreshFilter reapplies it
    /// whenever Devices changes.
    /// </summary>
    private string _currentSearchQuery = "";

    // Toolbar interface binding callbacks — set by MainWindow via SetInterfaceBindings
    private Func<NetworkInterfaceInfo?>? _toolbarSelectedInterface;
    /// <summary>
    /// Both callbacks stay null until SetInterfaceBindings runs.
    /// </summary>
    private Action<NetworkInterfaceInfo?>? _toolbarSetSelectedInterface;

    /// <summary>
    /// A plain auto-property that raises no PropertyChanged, so it must be assigned before a
    /// binding first reads it.
    /// </summary>
    public System.Windows.Input.ICommand? ScanCommand { get; set; }

    [SuppressMessage("Design", "CA1002:Do not expose generic lists", Justification = "WPF binding component")]
#pragma warning disable MA0016
    public ObservableCollection<NetworkInterfaceInfo> NetworkInterfaces { get; set; }
#pragma warning restore MA0016

    /// <summary>
    /// Before SetInterfaceBindings, reads return null and writes are dropped. The setter raises no
    /// change notification itself; NotifySelectedInterfaceChanged does that.
    /// </summary>
    public NetworkInterfaceInfo? SelectedInterface
    {
        get => _toolbarSelectedInterface?.Invoke();
        set => _toolbarSetSelectedInterface?.Invoke(value);
    }

    /// <summary>
    /// Configures the toolbar interface selector to read/write the provided state.
    /// Called by MainWindow during initialization.
    /// </summary>
    public void SetInterfaceBindings(Func<NetworkInterfaceInfo?> getter, Action<NetworkInterfaceInfo?> setter)
    {
        // Calling this again replaces the earlier pair; no null check is made.
        _toolbarSelectedInterface = getter;
        _toolbarSetSelectedInterface = setter;
    }

    /// <summary>
    /// Notifies UI that the selected interface has changed.
    /// Called by MainWindow.ApplySelectedInterface().
    /// </summary>
    public void NotifySelectedInterfaceChanged() => OnPropertyChanged(nameof(SelectedInterface));

    /// <summary>
    /// Handlers receive short texts such as "IP address copied" or "Copy failed".
    /// </summary>
    public event Action<string>? StatusMessage;

    /// <summary>
    /// These are computed, so every path that changes the collections raises their notifications by
    /// hand. HasNoDevices needs both lists empty: with 5 devices and a query matching none, both
    /// properties are false.
    /// </summary>
    public bool HasDevices => FilteredDevices.Any();
    public bool HasNoDevices => !FilteredDevices.Any() && !Devices.Any();

    [SuppressMessage("Design", "CA1002:Do not expose generic lists", Justification = "WPF binding component")]
#pragma warning disable MA0016
    public ObservableCollection<Device> Devices { get; } = new();
#pragma warning restore MA0016

    [ObservableProperty]
    private IEnumerable<Device> _filteredDevices = Enumerable.Empty<Device>();

/// <summary>
/// Requires the search service that ApplyFilter and RefreshFilter call.
/// </summary>
public DeviceTableViewModel(IDeviceSearchService searchService)
    {
        _searchService = searchService;
        // Sets the field directly, so no change is raised. FilteredDevices starts as the live
        // Devices collection, and rows added to it appear in the UI without refiltering.
        _filteredDevices = Devices; // Initialize with all devices
        // Any add, remove or reset reruns the current filter, then updates the two Has flags.
        _devicesChangedHandler = (_, _) =>
        {
            RefreshFilter();
            OnPropertyChanged(nameof(HasDevices));
            OnPropertyChanged(nameof(HasNoDevices));
        };
        Devices.CollectionChanged += _devicesChangedHandler;
    }

    /// <summary>
    /// Filters devices directly — does NOT set _toolbarSearchQuery.
    /// Called by MainWindow when toolbar search or "/" search changes.
    /// </summary>
    public int ApplyFilter(string query)
    {
        // Stored before the blank check, so a whitespace query also clears filtering for later
        // refreshes.
        _currentSearchQuery = query;

        if (string.IsNullOrWhiteSpace(query))
        {
            // Unfiltered, the view is Devices itself, and the return value is the full count.
            FilteredDevices = Devices;
            OnPropertyChanged(nameof(HasDevices));
            OnPropertyChanged(nameof(HasNoDevices));
            return Devices.Count;
        }

        // ToList takes a snapshot so the search runs once; the returned count is the number of
        // matches, e.g. 3 of 10.
        var results = _searchService.Filter(Devices, query).ToList();
        FilteredDevices = results;
        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(HasNoDevices));
        return results.Count;
    }

    /// <summary>
    /// Same two branches as ApplyFilter but returns no count and raises no Has notifications; the
    /// collection handler raises those right after.
    /// </summary>
    private void RefreshFilter()
    {
        if (string.IsNullOrWhiteSpace(_currentSearchQuery))
        {
            FilteredDevices = Devices;
            return;
        }

        var query = _currentSearchQuery;
        var results = _searchService.Filter(Devices, query).ToList();
        FilteredDevices = results;
    }

    /// <summary>
    /// Only the collection handler is detached; events and callbacks held by others are left in
    /// place.
    /// </summary>
    public void Dispose()
    {
        Devices.CollectionChanged -= _devicesChangedHandler;
    }

    /// <summary>
    /// CanExecute gate shared by every copy command and GoToDevice.
    /// </summary>
    private bool HasSelectedDevice => SelectedDevice != null;

    [RelayCommand(CanExecute = nameof(HasSelectedDevice))]
    private async Task CopyIpAsync()
    {
        // The body checks again because the CanExecute gate applies only to invocation through the
        // command.
        if (SelectedDevice == null) return;
        // ConfigureAwait(true) resumes on the captured context, so StatusMessage handlers run
        // where the copy was started.
        var success = await ClipboardHelper.SetTextAsync(SelectedDevice.IpAddress).ConfigureAwait(true);
        StatusMessage?.Invoke(success ? "IP address copied" : "Copy failed");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedDevice))]
    private async Task CopyMacAsync()
    {
        if (SelectedDevice == null) return;
        var success = await ClipboardHelper.SetTextAsync(SelectedDevice.MacAddress).ConfigureAwait(true);
        StatusMessage?.Invoke(success ? "MAC address copied" : "Copy failed");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedDevice))]
    private async Task CopyDeviceNameAsync()
    {
        if (SelectedDevice == null) return;
        // A null field is copied as an empty string, and the copy still counts as a success.
        var success = await ClipboardHelper.SetTextAsync(SelectedDevice.DeviceName ?? "").ConfigureAwait(true);
        StatusMessage?.Invoke(success ? "Device name copied" : "Copy failed");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedDevice))]
    private async Task CopyVendorAsync()
    {
        if (SelectedDevice == null) return;
        var success = await ClipboardHelper.SetTextAsync(SelectedDevice.Vendor ?? "").ConfigureAwait(true);
        StatusMessage?.Invoke(success ? "Vendor copied" : "Copy failed");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedDevice))]
    private async Task CopyDnsAsync()
    {
        if (SelectedDevice == null) return;
        var success = await ClipboardHelper.SetTextAsync(SelectedDevice.DnsName ?? "").ConfigureAwait(true);
        StatusMessage?.Invoke(success ? "DNS name copied" : "Copy failed");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedDevice))]
    private async Task CopyMdnsAsync()
    {
        if (SelectedDevice == null) return;
        var success = await ClipboardHelper.SetTextAsync(SelectedDevice.MdnsName ?? "").ConfigureAwait(true);
        StatusMessage?.Invoke(success ? "mDNS name copied" : "Copy failed");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedDevice))]
    private async Task CopyModelAsync()
    {
        if (SelectedDevice == null) return;
        var success = await ClipboardHelper.SetTextAsync(SelectedDevice.Model ?? "").ConfigureAwait(true);
        StatusMessage?.Invoke(success ? "Model copied" : "Copy failed");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedDevice))]
    private async Task CopyMacAndNameAsync()
    {
        if (SelectedDevice == null) return;
        // Tab-joined; a null name concatenates as empty, leaving the MAC followed by a tab.
        var success = await ClipboardHelper.SetTextAsync(SelectedDevice.MacAddress + "\t" + SelectedDevice.DeviceName).ConfigureAwait(true);
        StatusMessage?.Invoke(success ? "MAC + Name copied" : "Copy failed");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedDevice))]
    private async Task CopyAllAsync()
    {
        if (SelectedDevice == null) return;
        // Seven fields in fixed order, tab-separated, with nulls interpolated as empty, so the
        // result pastes as one spreadsheet row.
        var success = await ClipboardHelper.SetTextAsync(
            $"{SelectedDevice.IpAddress}\t{SelectedDevice.DeviceName}\t{SelectedDevice.MacAddress}\t{SelectedDevice.Vendor}\t{SelectedDevice.DnsName}\t{SelectedDevice.MdnsName}\t{SelectedDevice.Model}"
        ).ConfigureAwait(true);
        StatusMessage?.Invoke(success ? "Device info copied" : "Copy failed");
    }

    /// <summary>
    /// Navigate to the selected device's web interface.
    /// Smart protocol selection: Sonos → port 1400, Roku → port 8060, HTTPS → :443, else HTTP.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedDevice))]
    private void GoToDevice()
    {
        // A missing IP exits silently, with no status message.
        if (SelectedDevice == null || string.IsNullOrEmpty(SelectedDevice.IpAddress))
            return;

        var url = GetPrimaryUrl(SelectedDevice);
        if (string.IsNullOrEmpty(url))
            return;

        try
        {
            // UseShellExecute hands the URL to the operating system's default handler; any
            // exception becomes a single status text.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            StatusMessage?.Invoke("Failed to open browser");
        }
    }

    /// <summary>
    /// Determines the primary URL to open based on device vendor/services.
    /// </summary>
    private static string GetPrimaryUrl(Device device)
    {
        var ip = device.IpAddress;
        var vendor = device.Vendor?.ToLowerInvariant() ?? string.Empty;
        var services = device.Services?.ToLowerInvariant() ?? string.Empty;

        // Sonos: always port 1400, HTTP
        if (vendor.Contains("sonos"))
            return $"http://{ip}:1400/status";

        // Roku: always port 8060, HTTP
        if (vendor.Contains("roku"))
            return $"http://{ip}:8060/";

        // HTTPS service detected
        if (services.Contains("https"))
            return $"https://{ip}/";

        // Default: HTTP
        return $"http://{ip}/";
    }

    /// <summary>
    /// Converts PreflightStatus to a color for the status dot.
    /// </summary>
    public static FuncValueConverter<int, Color> StatusToColorConverter { get; } = new(status =>
        status switch
        {
            1 => Color.Parse("#4CAF50"),  // Green
            0 => Color.Parse("#9E9E9E"), // Gray
            _ => Color.Parse("#9E9E9E")                              // Default gray
        });

    /// <summary>
    /// Converts PreflightStatus to a tooltip string.
    /// </summary>
    public static FuncValueConverter<int, string> StatusToTooltipConverter { get; } = new(status =>
        status switch
        {
            1 => "Online",
            0 => "Offline",
            _ => "Unknown"
        });
}
