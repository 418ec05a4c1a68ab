using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Services.Discovery;
using Perceptron.Services.OvrC;

namespace Perceptron.ViewModels;

/// <summary>
/// ViewModel for the inspector panel showing selected device details.
/// </summary>
public partial class InspectorPanelViewModel : ViewModelBase, IDisposable
{
    private bool _disposed;
    private readonly IUrlValidationService? _urlValidationService;
    private readonly IOvrCIntegrationManager? _ovrcManager;
    private readonly ILogger? _logger;
    private CancellationTokenSource? _urlValidationCts;
    private CancellationTokenSource? _outletLoadCts;
    private DispatcherTimer? _outletRefreshTimer;
    private string? _currentOvrCDeviceId;
    private volatile bool _outletRefreshPaused;

    [ObservableProperty]
    private Device? _selectedDevice;

    [ObservableProperty]
    private int _selectedTabIndex;

    /// <summary>
    /// Whether the settings pane is showing instead of device details.
    /// </summary>
    [ObservableProperty]
    private bool _isShowingSettings;

    /// <summary>
    /// The settings view model.
    /// </summary>
    [ObservableProperty]
    private SettingsViewModel _settings;

    /// <summary>
    /// Cached parsed switch port info to avoid repeated deserialization.
    /// </summary>
    private SwitchPortInfo? _cachedSwitchPortInfo;
    private string? _cachedSwitchPortJson;

    /// <summary>
    /// All devices URLs (both HTTP and HTTPS when available).
    /// Validated against Bonjour data to ensure URLs are currently advertised.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUrls))]
    [NotifyPropertyChangedFor(nameof(HasNoUrls))]
    private List<DeviceUrl> _deviceUrls = [];

    /// <summary>
    /// OvrC outlets for the selected device (if OvrC enabled).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOvrCOutlets))]
    private List<OutletViewModel> _ovrCOutlets = [];

    /// <summary>
    /// Whether outlets are currently being loaded.
    /// </summary>
    [ObservableProperty]
    private bool _isLoadingOutlets;

    /// <summary>
    /// Whether bulk edit mode is enabled for outlets.
    /// </summary>
    [ObservableProperty]
    private bool _isEditingOutlets;

    /// <summary>
    /// Whether outlets are currently being saved.
    /// </summary>
    [ObservableProperty]
    private bool _isSavingOutlets;

    /// <summary>
    /// Whether device name edit mode is enabled.
    /// </summary>
    [ObservableProperty]
    private bool _isEditingDeviceName;

    /// <summary>
    /// Edited device name value.
    /// </summary>
    [ObservableProperty]
    private string _editDeviceName = string.Empty;

    /// <summary>
    /// Whether device name is currently being saved.
    /// </summary>
    [ObservableProperty]
    private bool _isSavingDeviceName;

    public InspectorPanelViewModel()
    {
        // Each service may resolve to null, and every use below checks for null first.
        _urlValidationService = Program.Services?.GetService<IUrlValidationService>();
        _ovrcManager = Program.Services?.GetService<IOvrCIntegrationManager>();
        _logger = Program.Services?.GetService<ILogger<InspectorPanelViewModel>>();
    }

    /// <summary>
    /// Selected index of the display name source ComboBox.
    /// </summary>
    public int SelectedNameSourceIndex
    {
        // The mapping must mirror the setter and the ComboBox item order: 0 Auto, 1 mDNS, 2 DNS, 3
        // UPnP, 4 SMB. A null or unknown source reads as 0.
        get => SelectedDevice?.SelectedNameSource switch
        {
            "mDNS" => 1,
            "DNS" => 2,
            "UPnP" => 3,
            "SMB" => 4,
            _ => 0 // Auto
        };
        set
        {
            if (SelectedDevice == null) return;

            // Any index outside 1..4, including -1 when the ComboBox clears, maps to Auto.
            var newSource = value switch
            {
                1 => "mDNS",
                2 => "DNS",
                3 => "UPnP",
                4 => "SMB",
                _ => "Auto"
            };

            // The name is resolved before anything changes, so a source with no name can be
            // refused without side effects.
            var selectedName = newSource switch
            {
                "mDNS" => SelectedDevice.MdnsName,
                "DNS" => SelectedDevice.DnsName,
                "UPnP" => SelectedDevice.UpnpName,
                "SMB" => SelectedDevice.SmbName,
                "Auto" => GetAutoSelectedName(),
                _ => null
            };

            // Only apply if there's a name available (or Auto mode)
            if (newSource == "Auto" || !string.IsNullOrWhiteSpace(selectedName))
            {
                // Re-selecting the current source rewrites nothing and raises nothing.
                if (SelectedDevice.SelectedNameSource != newSource)
                {
                    SelectedDevice.SelectedNameSource = newSource;
                    UpdateDeviceNameFromSource(newSource);
                    OnPropertyChanged(nameof(SelectedNameSourceIndex));
                }
            }
            else
            {
                // Revert to previous value if selection was invalid
                OnPropertyChanged(nameof(SelectedNameSourceIndex));
            }
        }
    }

    /// <summary>
    /// Whether to show the device tabs (hidden when settings are shown).
    /// </summary>
    public bool ShowDeviceTabs => !IsShowingSettings;

    /// <summary>
    /// Whether a device is selected.
    /// </summary>
    public bool HasSelectedDevice => SelectedDevice != null;

    /// <summary>
    /// Whether no device is selected.
    /// </summary>
    public bool HasNoSelectedDevice => SelectedDevice == null;

    /// <summary>
    /// Whether the device has a vendor value.
    /// </summary>
    public bool HasVendor => SelectedDevice != null && !string.IsNullOrWhiteSpace(SelectedDevice.Vendor);

    /// <summary>
    /// Whether the device has a firmware version value.
    /// </summary>
    public bool HasFirmwareVersion => SelectedDevice != null && !string.IsNullOrWhiteSpace(SelectedDevice.FirmwareVersion);

    /// <summary>
    /// Whether the device has a detected OS value.
    /// </summary>
    public bool HasDetectedOS => SelectedDevice != null && !string.IsNullOrWhiteSpace(SelectedDevice.DetectedOS);

    /// <summary>
    /// Whether the device has a serial number value.
    /// </summary>
    public bool HasSerialNumber => SelectedDevice != null && !string.IsNullOrWhiteSpace(SelectedDevice.SerialNumber);

    /// <summary>
    /// Whether the device has SMB domain information.
    /// </summary>
    public bool HasSmbDomain => SelectedDevice != null && !string.IsNullOrWhiteSpace(SelectedDevice.SmbDomain);

    /// <summary>
    /// Whether the device has SNMP information.
    /// </summary>
    public bool HasSnmpInfo => SelectedDevice != null &&
        (!string.IsNullOrEmpty(SelectedDevice.SnmpSysName) ||
         !string.IsNullOrEmpty(SelectedDevice.SnmpSysDescr));

    /// <summary>
    /// Whether the device has switch port information from discovery protocols.
    /// </summary>
    public bool HasSwitchPort => SelectedDevice != null && !string.IsNullOrEmpty(SelectedDevice.SwitchPort);

    /// <summary>
    /// Switch name from discovery protocols (e.g., from CDP or LLDP).
    /// </summary>
    public string? SwitchName => ParseSwitchPort()?.SwitchName;

    /// <summary>
    /// Switch port name from discovery protocols (e.g., "GigabitEthernet1/0/1").
    /// </summary>
    public string? SwitchPortName => ParseSwitchPort()?.PortName;

    /// <summary>
    /// Switch VLAN ID from discovery protocols.
    /// </summary>
    public string? SwitchVlanId
    {
        get
        {
            var portInfo = ParseSwitchPort();
            // A missing VLAN yields null rather than empty text, which keeps this consistent with
            // HasVlanId.
            return portInfo?.VlanId?.ToString();
        }
    }

    /// <summary>
    /// Whether the device has switch VLAN information.
    /// </summary>
    public bool HasVlanId
    {
        get
        {
            var portInfo = ParseSwitchPort();
            return portInfo?.VlanId != null;
        }
    }

    /// <summary>
    /// Parses the SwitchPort JSON string into a SwitchPortInfo object.
    /// Results are cached to avoid repeated deserialization.
    /// </summary>
    private SwitchPortInfo? ParseSwitchPort()
    {
        var json = SelectedDevice?.SwitchPort;
        // An empty or missing value clears the cache, so any later value is always parsed fresh.
        if (string.IsNullOrEmpty(json))
        {
            _cachedSwitchPortInfo = null;
            _cachedSwitchPortJson = null;
            return null;
        }

        // Return cached result if JSON hasn't changed
        if (json == _cachedSwitchPortJson)
        {
            return _cachedSwitchPortInfo;
        }

        try
        {
            // A literal JSON null also yields null info, which hides the switch name, port and
            // VLAN fields.
            _cachedSwitchPortInfo = JsonSerializer.Deserialize(json, SwitchPortJsonContext.Default.SwitchPortInfo);
            _cachedSwitchPortJson = json;
            return _cachedSwitchPortInfo;
        }
        catch
        {
            _cachedSwitchPortInfo = null;
            // A malformed string is cached too, with a null result. Every later read of the same
            // text then returns null at once instead of throwing and parsing again.
            _cachedSwitchPortJson = json;
            return null;
        }
    }

    /// <summary>
    /// Whether the device has classification confidence data.
    /// </summary>
    public bool HasClassification => SelectedDevice != null && SelectedDevice.ClassificationConfidence > 0;

    /// <summary>
    /// Classification confidence as a percentage string.
    /// </summary>
    public string ClassificationConfidenceText =>
        SelectedDevice?.ClassificationConfidence > 0 ? $"{SelectedDevice.ClassificationConfidence}%" : "";

    /// <summary>
    /// Manufacturer name extracted from mDNS record properties.
    /// Looks for "manufacturer" or "Manufacturer" property in mDNS record data.
    /// </summary>
    public string? Manufacturer
    {
        get
        {
            // Try lowercase first, then uppercase
            return ExtractFromRawData("manufacturer") ?? ExtractFromRawData("Manufacturer");
        }
    }

    /// <summary>
    /// Whether the device has manufacturer information.
    /// </summary>
    public bool HasManufacturer => !string.IsNullOrWhiteSpace(Manufacturer);

    /// <summary>
    /// Model number extracted from mDNS record properties.
    /// Looks for "modelNumber" or "ModelNumber" property in mDNS record data.
    /// </summary>
    public string? ModelNumber
    {
        get
        {
            // Try lowercase first (mDNS uses "modelNumber"), then uppercase
            return ExtractFromRawData("modelNumber") ?? ExtractFromRawData("ModelNumber");
        }
    }

    /// <summary>
    /// Whether the device has model number information.
    /// </summary>
    public bool HasModelNumber => !string.IsNullOrWhiteSpace(ModelNumber);

    /// <summary>
    /// Parsed services from comma-separated string, merged from Services (mDNS) and OpenPorts (port scan).
    /// Deduplicates by service name since mDNS and port scan may report the same service.
    /// </summary>
    public List<ServiceInfo> ParsedServices
    {
        // Port-scan entries go in first, so a same-named mDNS entry (case-insensitive) is dropped
        // in favour of the one with port and protocol. Because the check runs against the growing
        // list, repeated mDNS names also collapse to one. Duplicate port-scan entries are all
        // kept. Example: scan "HTTP" on 80 plus mDNS "http" gives one entry. The list is rebuilt
        // on every read, including from HasServices and HasNoServices.
        get
        {
            var services = new List<ServiceInfo>();

            // Add port scan results first (includes protocol info)
            services.AddRange(ParseOpenPorts());

            // Add mDNS services that don't duplicate port scan services
            foreach (var mdnsService in ServiceInfo.ParseServices(SelectedDevice?.Services))
            {
                // Only add mDNS service if we don't have it from port scan
                // (matching by name since mDNS doesn't provide port in service name)
                if (!services.Any(s => s.Name.Equals(mdnsService.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    services.Add(mdnsService);
                }
            }

            return services;
        }
    }

    /// <summary>
    /// Parses OpenPorts JSON into ServiceInfo list.
    /// OpenPorts format: [{"Port":80,"Protocol":"TCP","ServiceName":"HTTP"},...]
    /// </summary>
    private List<ServiceInfo> ParseOpenPorts()
    {
        // Missing, malformed or null OpenPorts gives an empty list instead of throwing into a
        // binding.
        if (string.IsNullOrWhiteSpace(SelectedDevice?.OpenPorts))
        {
            return [];
        }

        try
        {
            var openPorts = JsonSerializer.Deserialize(SelectedDevice.OpenPorts, PortScanJsonContext.Default.ListOpenPort);
            return openPorts?.Select(p => new ServiceInfo(p.ServiceName, p.Port, p.Protocol)).ToList() ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Gets all open port numbers from scan data.
    /// </summary>
    private HashSet<int> GetOpenPortNumbers()
    {
        // This parses the same JSON as ParseOpenPorts but keeps only port numbers. A port listed
        // twice counts once.
        if (string.IsNullOrWhiteSpace(SelectedDevice?.OpenPorts))
        {
            return [];
        }

        try
        {
            var openPorts = JsonSerializer.Deserialize(SelectedDevice.OpenPorts, PortScanJsonContext.Default.ListOpenPort);
            return openPorts?.Select(p => p.Port).ToHashSet() ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Whether to show services section (has services).
    /// </summary>
    public bool HasServices => ParsedServices.Count > 0;

    /// <summary>
    /// Whether to show "no services" message.
    /// </summary>
    public bool HasNoServices => ParsedServices.Count == 0;

    /// <summary>
    /// Whether to show URLs section (has valid URLs).
    /// </summary>
    public bool HasUrls => DeviceUrls.Count > 0;

    /// <summary>
    /// Whether to show "no URLs" message.
    /// </summary>
    public bool HasNoUrls => DeviceUrls.Count == 0;

    /// <summary>
    /// Parsed properties from JSON dictionary for display.
    /// </summary>
    public List<PropertyItem> ParsedProperties => ParseProperties();

    /// <summary>
    /// Whether to show Properties section (has properties).
    /// </summary>
    public bool HasProperties => ParsedProperties.Count > 0;

    /// <summary>
    /// Whether to show "no properties" message.
    /// </summary>
    public bool HasNoProperties => ParsedProperties.Count == 0;

    /// <summary>
    /// Pretty-printed JSON for raw discovery data.
    /// </summary>
    public string FormattedRawData => FormatJson(SelectedDevice?.RawDiscoveryData);

    /// <summary>
    /// Whether to show raw data section (has data).
    /// </summary>
    public bool HasRawData => !string.IsNullOrWhiteSpace(SelectedDevice?.RawDiscoveryData);

    /// <summary>
    /// Whether to show "no raw data" message.
    /// </summary>
    public bool HasNoRawData => string.IsNullOrWhiteSpace(SelectedDevice?.RawDiscoveryData);

    /// <summary>
    /// Whether to show outlets section.
    /// </summary>
    public bool HasOvrCOutlets => OvrCOutlets.Count > 0 || GetOvrCDeviceId() != null;

    /// <summary>
    /// OvrC device name from RawDiscoveryData.
    /// </summary>
    public string? OvrCDeviceName => ExtractOvrCDeviceName();

    /// <summary>
    /// Shows the settings pane.
    /// </summary>
    public void ShowSettings()
    {
        IsShowingSettings = true;
    }

    /// <summary>
    /// Hides the settings pane and returns to device view.
    /// </summary>
    [RelayCommand]
    public void HideSettings()
    {
        IsShowingSettings = false;
    }

    /// <summary>
    /// Starts editing the device name.
    /// </summary>
    [RelayCommand]
    private void StartEditingDeviceName()
    {
        // Renaming is offered when outlets are loaded or the raw data carries an OvrC device id.
        if (!HasOvrCOutlets) return;
        // Editing starts from the shown name, which may be the DeviceName fallback.
        EditDeviceName = OvrCDeviceName ?? string.Empty;
        IsEditingDeviceName = true;
    }

    /// <summary>
    /// Saves the edited device name.
    /// </summary>
    [RelayCommand]
    private async Task SaveDeviceNameAsync()
    {
        var deviceId = GetOvrCDeviceId();
        // The saving flag is checked and set before the first await on the UI thread, so a second
        // click cannot start an overlapping rename.
        if (deviceId == null || _ovrcManager == null || IsSavingDeviceName) return;

        // A whitespace-only name is ignored and edit mode stays open.
        var newName = EditDeviceName.Trim();
        if (string.IsNullOrEmpty(newName)) return;

        IsSavingDeviceName = true;

        try
        {
            // ConfigureAwait(true) preserves Avalonia UI context; safe because we're not blocking
            var success = await _ovrcManager.Devices.RenameDeviceAsync(deviceId, newName).ConfigureAwait(true);

            // On failure or exception, edit mode stays open with the typed name so the user can
            // retry.
            if (success)
            {
                _logger?.LogInformation("Device {DeviceId} renamed to '{NewName}'", deviceId, newName);
                IsEditingDeviceName = false;
                // Update the displayed name immediately
                UpdateOvrCDeviceNameInRawData(newName);
                // The label is refreshed from the rewritten raw data, or from the DeviceName
                // fallback if no name key was present.
                OnPropertyChanged(nameof(OvrCDeviceName));
            }
            else
            {
                _logger?.LogWarning("Failed to rename device {DeviceId}", deviceId);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error renaming device {DeviceId}", deviceId);
        }
        finally
        {
            // The flag resets on success, failure and exception alike, so the save command becomes
            // usable again.
            IsSavingDeviceName = false;
        }
    }

    /// <summary>
    /// Cancels editing the device name.
    /// </summary>
    [RelayCommand]
    private void CancelEditingDeviceName()
    {
        IsEditingDeviceName = false;
        // Cancel drops the typed text, and the next start reloads it from OvrCDeviceName.
        EditDeviceName = string.Empty;
    }

    /// <summary>
    /// Clears the device name (sets to empty).
    /// </summary>
    [RelayCommand]
    private void ClearDeviceName()
    {
        EditDeviceName = string.Empty;
    }

    /// <summary>
    /// Starts editing outlet configurations.
    /// </summary>
    [RelayCommand]
    private void StartEditingOutlets()
    {
        if (OvrCOutlets.Count == 0) return;

        foreach (var outlet in OvrCOutlets)
        {
            outlet.StartEditing();
        }

        IsEditingOutlets = true;
    }

    /// <summary>
    /// Cancels editing outlet configurations.
    /// </summary>
    [RelayCommand]
    private void CancelEditingOutlets()
    {
        foreach (var outlet in OvrCOutlets)
        {
            outlet.CancelEditing();
        }

        IsEditingOutlets = false;
    }

    /// <summary>
    /// Saves all outlet configurations via BULK_CFG command.
    /// </summary>
    [RelayCommand]
    private async Task SaveAllOutletsAsync()
    {
        var deviceId = GetOvrCDeviceId();
        if (deviceId == null || _ovrcManager == null || IsSavingOutlets) return;

        // One tuple is built per outlet, unchanged ones included, because the save is a single
        // bulk command covering every outlet.
        var edits = OvrCOutlets.Select(o => (
            o.GetOutletNumber(),
            o.GetEditedName(),
            o.GetEditedMethod(),
            o.GetEditedPowerOnDelay()
        )).ToList();

        // The count is zero only when no outlets are loaded.
        if (edits.Count == 0) return;

        IsSavingOutlets = true;

        try
        {
            // ConfigureAwait(true) preserves Avalonia UI context; safe because we're not blocking - just awaiting I/O on background threads
            var success = await _ovrcManager.Outlets.SetAllOutletsConfigAsync(deviceId, edits).ConfigureAwait(true);

            if (success)
            {
                _logger?.LogInformation("Bulk outlet config saved for device {DeviceId}", deviceId);

                // Apply the saved values
                foreach (var outlet in OvrCOutlets)
                {
                    // Local values are committed only after the device accepts the bulk save. On
                    // failure, every outlet keeps its edits and stays in edit mode.
                    outlet.ApplyEditedValues();
                }

                IsEditingOutlets = false;
            }
            else
            {
                _logger?.LogWarning("Failed to save bulk outlet config for device {DeviceId}", deviceId);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error saving bulk outlet config for device {DeviceId}", deviceId);
        }
        finally
        {
            IsSavingOutlets = false;
        }
    }

    /// <summary>
    /// A blank name from the chosen source leaves DeviceName as it was, so this never clears it.
    /// </summary>
    private void UpdateDeviceNameFromSource(string source)
    {
        if (SelectedDevice == null) return;

        var newName = source switch
        {
            "mDNS" => SelectedDevice.MdnsName,
            "DNS" => SelectedDevice.DnsName,
            "UPnP" => SelectedDevice.UpnpName,
            "SMB" => SelectedDevice.SmbName,
            _ => GetAutoSelectedName()
        };

        if (!string.IsNullOrWhiteSpace(newName))
        {
            SelectedDevice.DeviceName = newName;
        }
    }

    /// <summary>
    /// Auto takes the first non-blank of mDNS, DNS and UPnP. The SMB name is not consulted, and an
    /// empty string means none was found.
    /// </summary>
    private string GetAutoSelectedName()
    {
        if (SelectedDevice == null) return string.Empty;

        if (!string.IsNullOrWhiteSpace(SelectedDevice.MdnsName))
            return SelectedDevice.MdnsName;
        if (!string.IsNullOrWhiteSpace(SelectedDevice.DnsName))
            return SelectedDevice.DnsName;
        if (!string.IsNullOrWhiteSpace(SelectedDevice.UpnpName))
            return SelectedDevice.UpnpName;

        return string.Empty;
    }

    /// <summary>
    /// Each Device property is mapped to the computed properties that read it. A new computed
    /// property must be raised both here and in OnSelectedDeviceChanged, or its binding goes stale.
    /// </summary>
    private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Forward property change notifications from Device to InspectorPanelViewModel
        // for properties that the UI binds to
        if (e.PropertyName == nameof(Device.Vendor))
        {
            OnPropertyChanged(nameof(HasVendor));
        }

        if (e.PropertyName == nameof(Device.SelectedNameSource))
        {
            OnPropertyChanged(nameof(SelectedNameSourceIndex));
        }

        // URLs are rebuilt here because they are derived from the open ports, so a finished port
        // scan can add web links.
        if (e.PropertyName == nameof(Device.Services) || e.PropertyName == nameof(Device.OpenPorts))
        {
            OnPropertyChanged(nameof(ParsedServices));
            OnPropertyChanged(nameof(HasServices));
            OnPropertyChanged(nameof(HasNoServices));
            // Update URLs when services or open ports change (enables HTTP URLs when port scan completes)
            ValidateAndUpdateUrlsAsync();
        }

        // Manufacturer, model, OvrC name and the outlet-section flag are all parsed from this same
        // JSON. Outlets are not reloaded on this change.
        if (e.PropertyName == nameof(Device.RawDiscoveryData))
        {
            OnPropertyChanged(nameof(FormattedRawData));
            OnPropertyChanged(nameof(HasRawData));
            OnPropertyChanged(nameof(HasNoRawData));
            OnPropertyChanged(nameof(Manufacturer));
            OnPropertyChanged(nameof(HasManufacturer));
            OnPropertyChanged(nameof(ModelNumber));
            OnPropertyChanged(nameof(HasModelNumber));
            OnPropertyChanged(nameof(OvrCDeviceName));
            OnPropertyChanged(nameof(HasOvrCOutlets));
        }

        if (e.PropertyName == nameof(Device.Properties))
        {
            OnPropertyChanged(nameof(ParsedProperties));
            OnPropertyChanged(nameof(HasProperties));
            OnPropertyChanged(nameof(HasNoProperties));
        }

        if (e.PropertyName == nameof(Device.FirmwareVersion))
        {
            OnPropertyChanged(nameof(HasFirmwareVersion));
        }

        if (e.PropertyName == nameof(Device.DetectedOS))
        {
            OnPropertyChanged(nameof(HasDetectedOS));
        }

        if (e.PropertyName == nameof(Device.SerialNumber))
        {
            OnPropertyChanged(nameof(HasSerialNumber));
        }

        if (e.PropertyName == nameof(Device.ClassificationConfidence) ||
            e.PropertyName == nameof(Device.DeviceType))
        {
            OnPropertyChanged(nameof(HasClassification));
            OnPropertyChanged(nameof(ClassificationConfidenceText));
        }

        if (e.PropertyName == nameof(Device.SmbName) ||
            e.PropertyName == nameof(Device.SmbDomain))
        {
            OnPropertyChanged(nameof(HasSmbDomain));
        }

        if (e.PropertyName == nameof(Device.SnmpSysName) ||
            e.PropertyName == nameof(Device.SnmpSysDescr) ||
            e.PropertyName == nameof(Device.SnmpSysLocation) ||
            e.PropertyName == nameof(Device.SnmpUptime))
        {
            OnPropertyChanged(nameof(HasSnmpInfo));
        }

        // Clearing forces a fresh parse on the next read, even when the new string equals the old
        // one.
        if (e.PropertyName == nameof(Device.SwitchPort))
        {
            // Clear cached parse result
            _cachedSwitchPortInfo = null;
            _cachedSwitchPortJson = null;

            OnPropertyChanged(nameof(HasSwitchPort));
            OnPropertyChanged(nameof(SwitchName));
            OnPropertyChanged(nameof(SwitchPortName));
            OnPropertyChanged(nameof(SwitchVlanId));
            OnPropertyChanged(nameof(HasVlanId));
        }

        // Device name is the fallback for the OvrC device name
        if (e.PropertyName == nameof(Device.DeviceName))
        {
            OnPropertyChanged(nameof(OvrCDeviceName));
        }

        // Trigger UI refresh for these Device property changes
        if (e.PropertyName is
            nameof(Device.DeviceName) or
            nameof(Device.DeviceType) or
            nameof(Device.SnmpUptime) or
            nameof(Device.SwitchPort) or
            nameof(Device.DetectedOS) or
            nameof(Device.Vendor) or
            nameof(Device.Status) or
            nameof(Device.Model) or
            nameof(Device.MdnsName) or
            nameof(Device.UpnpName) or
            nameof(Device.Services) or
            nameof(Device.DnsName) or
            nameof(Device.SmbName) or
            nameof(Device.SmbDomain) or
            nameof(Device.OpenPorts) or
            nameof(Device.SnmpSysName) or
            nameof(Device.SnmpSysDescr) or
            nameof(Device.SerialNumber) or
            nameof(Device.SnmpSysLocation) or
            nameof(Device.FirmwareVersion) or
            nameof(Device.RawDiscoveryData) or
            nameof(Device.SelectedNameSource) or
            nameof(Device.ClassificationConfidence))
        {
            // Raising SelectedDevice itself makes bindings that path through SelectedDevice
            // re-read. This fires in addition to the narrower notices above.
            OnPropertyChanged(nameof(SelectedDevice)); // Notify bindings on SelectedDevice
        }
    }

    partial void OnIsShowingSettingsChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowDeviceTabs));
    }

    /// <summary>
    /// The timer is stopped first. Otherwise a pending tick could fetch the previous device's
    /// outlets and apply them by number to the new device's list.
    /// </summary>
    partial void OnSelectedDeviceChanged(Device? oldValue, Device? newValue)
    {
        // Stop outlet refresh timer when switching devices
        StopOutletRefreshTimer();

        // Unsubscribe from old device
        if (oldValue != null)
        {
            // Unsubscribing stops the old device's later changes from reaching this panel and
            // stops it from keeping this view model alive.
            oldValue.PropertyChanged -= OnDevicePropertyChanged;
        }

        // Subscribe to new device
        if (newValue != null)
        {
            newValue.PropertyChanged += OnDevicePropertyChanged;

            // Close settings pane when a device is selected
            if (IsShowingSettings)
            {
                // Selecting a device closes settings, while clearing the selection leaves settings
                // as they were.
                IsShowingSettings = false;
            }
        }

        OnPropertyChanged(nameof(HasSelectedDevice));
        OnPropertyChanged(nameof(HasNoSelectedDevice));
        OnPropertyChanged(nameof(HasVendor));
        OnPropertyChanged(nameof(HasFirmwareVersion));
        OnPropertyChanged(nameof(HasDetectedOS));
        OnPropertyChanged(nameof(HasSerialNumber));
        OnPropertyChanged(nameof(HasSmbDomain));
        OnPropertyChanged(nameof(HasClassification));
        OnPropertyChanged(nameof(ClassificationConfidenceText));
        OnPropertyChanged(nameof(Manufacturer));
        OnPropertyChanged(nameof(HasManufacturer));
        OnPropertyChanged(nameof(ModelNumber));
        OnPropertyChanged(nameof(HasModelNumber));
        OnPropertyChanged(nameof(SelectedNameSourceIndex));
        OnPropertyChanged(nameof(ParsedServices));
        OnPropertyChanged(nameof(HasServices));
        OnPropertyChanged(nameof(HasNoServices));
        OnPropertyChanged(nameof(ParsedProperties));
        OnPropertyChanged(nameof(HasProperties));
        OnPropertyChanged(nameof(HasNoProperties));
        OnPropertyChanged(nameof(FormattedRawData));
        OnPropertyChanged(nameof(HasRawData));
        OnPropertyChanged(nameof(HasNoRawData));
        OnPropertyChanged(nameof(HasSnmpInfo));
        OnPropertyChanged(nameof(HasSwitchPort));
        OnPropertyChanged(nameof(SwitchName));
        OnPropertyChanged(nameof(SwitchPortName));
        OnPropertyChanged(nameof(SwitchVlanId));
        OnPropertyChanged(nameof(HasVlanId));
        OnPropertyChanged(nameof(HasOvrCOutlets));
        OnPropertyChanged(nameof(OvrCDeviceName));

        // Clear outlets and load new ones
        OvrCOutlets = [];

        // The task is not awaited. Each call cancels the previous validation through its own token
        // source.
        ValidateAndUpdateUrlsAsync();
        // The task is discarded, and LoadOvrCOutletsAsync catches its own exceptions.
        _ = LoadOvrCOutletsAsync();
    }

    /// <summary>
    /// Generates initial DeviceUrl list from Device (before Bonjour validation).
    /// </summary>
    private List<DeviceUrl> GenerateDeviceUrls()
    {
        if (SelectedDevice == null || string.IsNullOrEmpty(SelectedDevice.IpAddress))
        {
            return [];
        }

        var urls = new List<DeviceUrl>();
        var ip = SelectedDevice.IpAddress;
        // The vendor is lower-cased so the vendor checks below ignore case.
        var vendor = SelectedDevice.Vendor?.ToLowerInvariant() ?? string.Empty;

        // Get open ports from scan data for accurate port detection
        var openPorts = GetOpenPortNumbers();

        // Port mappings to protocol and description
        var portInfo = new Dictionary<int, (string Protocol, string Description)>
        {
            { 80, ("http", "Web Interface") },
            { 443, ("https", "Secure Web Interface") },
            { 8080, ("http", "Web Interface (8080)") },
            { 8443, ("https", "Secure Web Interface (8443)") },
            { 8000, ("http", "Web Interface (8000)") },
            { 8008, ("http", "Web Interface (8008)") },
            { 8888, ("http", "Web Interface (8888)") },
            { 9999, ("http", "Web Interface (9999)") },
            { 631, ("http", "Printer (IPP)") },
            { 1400, ("http", "Sonos") },
            { 8060, ("http", "Roku") }
        };

        // Check if each port is open and generate URLs
        foreach (var port in openPorts)
        {
            if (portInfo.TryGetValue(port, out var info))
            {
                // Format URL based on port (omit default ports)
                var portSuffix = (port == 80 || port == 443) ? "" : $":{port}";
                urls.Add(new DeviceUrl($"{info.Protocol}://{ip}{portSuffix}/", info.Description));

                // Add HTTPS variant for HTTP ports (except special cases)
                if (info.Protocol == "http" && port != 80 && port != 1400 && port != 8060)
                {
                    // This https entry on an alternate http port is only a candidate. URL
                    // validation may drop it. Ports 80, 1400 and 8060 get none.
                    urls.Add(new DeviceUrl($"https://{ip}:{port}/", $"Secure {info.Description}"));
                }
            }
        }

        // Vendor-specific additions
        if (vendor.Contains("sonos") && openPorts.Contains(1400))
        {
            // Generic entries for the port are replaced by vendor pages. The removal matches any
            // URL containing ":1400". Vendor tests are substring matches on the lower-cased
            // vendor, so "Sonos, Inc." qualifies.
            urls.RemoveAll(u => u.Url.Contains(":1400"));
            urls.Add(new DeviceUrl($"http://{ip}:1400/status", "Sonos Status"));
            urls.Add(new DeviceUrl($"http://{ip}:1400/support/review", "Sonos Support"));
        }

        if (vendor.Contains("roku") && openPorts.Contains(8060))
        {
            urls.RemoveAll(u => u.Url.Contains(":8060"));
            urls.Add(new DeviceUrl($"http://{ip}:8060/", "Roku ECP"));
        }

        if (vendor.Contains("barco") && openPorts.Contains(9999))
        {
            // Both generic entries for 9999 (http and the https guess) are removed and replaced by
            // a single https entry.
            urls.RemoveAll(u => u.Url.Contains(":9999"));
            urls.Add(new DeviceUrl($"https://{ip}:9999/", "Barco Web Interface"));
        }

        return urls;
    }

    /// <summary>
    /// Parses JSON properties into PropertyItem list for UI display.
    /// </summary>
    private List<PropertyItem> ParseProperties()
    {
        // Sorting uses the raw keys, not the formatted labels, so the displayed order can differ
        // from alphabetical by label. JSON that does not deserialize as a string dictionary hides
        // the whole section.
        if (string.IsNullOrWhiteSpace(SelectedDevice?.Properties))
        {
            return [];
        }

        try
        {
            var properties = JsonSerializer.Deserialize(SelectedDevice.Properties, PerceptronJsonContext.Default.DictionaryStringString);

            if (properties == null || properties.Count == 0)
            {
                return [];
            }

            return properties
                .OrderBy(p => p.Key)
                .Select(p => new PropertyItem(FormatPropertyKey(p.Key), p.Value))
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Formats property keys to be more user-friendly.
    /// </summary>
    private static string FormatPropertyKey(string key)
    {
        // Common mDNS TXT record key translations
        var lowerKey = key.ToLowerInvariant();

        // The table matches on the lower-cased key, but the fallback receives the original key, so
        // its casing drives word breaks. Example: "modelName" becomes "Model Name", and "MDL"
        // becomes "M D L".
        return lowerKey switch
        {
            // General
            "acl" => "ACL",
            "am" => "Apple Model",
            "md" or "model" => "Model",
            "deviceid" => "Device ID",
            "fn" => "Friendly Name",
            "ca" => "Capabilities",
            "sf" => "System Flags",
            "ff" => "Feature Flags",
            "rs" => "Resource",
            "pk" => "Public Key",
            "pi" => "Pairing Identity",
            "ci" => "Configuration ID",
            "id" => "ID",

            // Google Cast
            "gcgl" => "Google Cast Group Leader",
            "gid" => "Group ID",

            // AirPlay/RAOP
            "rmid" => "Room ID",

            // Version info
            "ver" or "vers" => "Version",
            "protovers" => "Protocol Version",
            "srcvers" => "Source Version",
            "sw" => "Software Version",
            "fw" => "Firmware Version",
            "sn" => "Serial Number",
            "osvers" => "OS Version",

            // Misc
            "hhid" => "Household ID",
            "path" => "Path",

            // Default: format camelCase/PascalCase
            _ => FormatCamelCaseKey(key)
        };
    }

    /// <summary>
    /// Converts camelCase or PascalCase to readable format.
    /// </summary>
    private static string FormatCamelCaseKey(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return key;
        }

        var result = new System.Text.StringBuilder();

        // A space goes before every uppercase letter after the first, and other characters are
        // kept as they are. Example: "deviceName" becomes "Device Name", and "fw_ver" becomes
        // "Fw_ver".
        for (int i = 0; i < key.Length; i++)
        {
            var c = key[i];

            // Add space before uppercase letters (except first char)
            if (i > 0 && char.IsUpper(c))
            {
                result.Append(' ');
            }

            result.Append(i == 0 ? char.ToUpper(c) : c);
        }

        return result.ToString();
    }

    /// <summary>
    /// Extracts a value from the RawDiscoveryData JSON by key.
    /// Searches recursively through the JSON structure.
    /// </summary>
    /// <param name="key">The key to search for (case-insensitive)</param>
    /// <returns>The value for the key, or null if not found</returns>
    private string? ExtractFromRawData(string key)
    {
        if (string.IsNullOrWhiteSpace(SelectedDevice?.RawDiscoveryData))
        {
            return null;
        }

        try
        {
            // A parse failure returns null, so a malformed document simply shows no manufacturer
            // or model.
            using var doc = JsonDocument.Parse(SelectedDevice.RawDiscoveryData);
            return FindValueRecursive(doc.RootElement, key);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Recursively searches a JSON element for a key and returns its value.
    /// </summary>
    private static string? FindValueRecursive(JsonElement element, string key)
    {
        // The search is depth-first in document order, and a property's nested object is searched
        // before later siblings. Given {"a":{"manufacturer":"X"},"manufacturer":"Y"}, the result
        // is "X". Arrays are never entered. A match whose value is not a non-blank string is
        // skipped and the search goes on.
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in element.EnumerateObject())
            {
                // Check if this property matches the key (case-insensitive)
                if (prop.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        var value = prop.Value.GetString();
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            return value;
                        }
                    }
                }

                // Recursively search nested objects
                if (prop.Value.ValueKind == JsonValueKind.Object)
                {
                    var result = FindValueRecursive(prop.Value, key);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Blank input shows "{}", and text that is not valid JSON is shown as is.
    /// </summary>
    private static string FormatJson(string? rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return "{}";
        }

        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            using var stream = new System.IO.MemoryStream();
            // The writer is disposed in its own block so it flushes into the stream before ToArray
            // reads it. Reading inside the block could return partial output.
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                doc.WriteTo(writer);
            }
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }
        catch
        {
            return rawJson; // Return as-is if parsing fails
        }
    }

    private string? GetOvrCDeviceId()
    {
        if (string.IsNullOrWhiteSpace(SelectedDevice?.RawDiscoveryData))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(SelectedDevice.RawDiscoveryData);
            // TryGetProperty throws when "ovrc" is not an object, and GetString throws when
            // deviceId is not a string. Both cases are caught, so either shape means no OvrC
            // device. Key matching is case-sensitive here.
            if (doc.RootElement.TryGetProperty("ovrc", out var ovrcElement) &&
                ovrcElement.TryGetProperty("deviceId", out var deviceIdElement))
            {
                return deviceIdElement.GetString();
            }
        }
        catch
        {
            // Ignore parse errors
        }

        return null;
    }

    /// <summary>
    /// The lookup order is ovrc.name, then ovrc.Name, then DeviceName. Both spellings are tried
    /// because TryGetProperty is case-sensitive. A non-string name throws, which skips both checks
    /// and falls back to DeviceName.
    /// </summary>
    private string? ExtractOvrCDeviceName()
    {
        // First, check if there's an OvrC name in RawDiscoveryData
        if (SelectedDevice != null && !string.IsNullOrWhiteSpace(SelectedDevice.RawDiscoveryData))
        {
            try
            {
                using var doc = JsonDocument.Parse(SelectedDevice.RawDiscoveryData);
                if (doc.RootElement.TryGetProperty("ovrc", out var ovrcElement))
                {
                    // OvrC name might be stored with various property names
                    if (ovrcElement.TryGetProperty("name", out var nameElement))
                    {
                        var ovrcName = nameElement.GetString();
                        if (!string.IsNullOrEmpty(ovrcName))
                            return ovrcName;
                    }
                    if (ovrcElement.TryGetProperty("Name", out var nameElement2))
                    {
                        var ovrcName = nameElement2.GetString();
                        if (!string.IsNullOrEmpty(ovrcName))
                            return ovrcName;
                    }
                }
            }
            catch
            {
                // Ignore parse errors
            }
        }

        // Fallback to device.DeviceName
        if (SelectedDevice != null && !string.IsNullOrEmpty(SelectedDevice.DeviceName))
        {
            return SelectedDevice.DeviceName;
        }

        return null;
    }

    /// <summary>
    /// Only existing "name" or "Name" keys under the root ovrc object are rewritten, and no name
    /// key is added when ovrc has neither. All other properties are copied in order. The output is
    /// compact, and FormattedRawData re-indents it for display.
    /// </summary>
    private void UpdateOvrCDeviceNameInRawData(string newName)
    {
        if (SelectedDevice == null || string.IsNullOrWhiteSpace(SelectedDevice.RawDiscoveryData))
            return;

        try
        {
            using var doc = JsonDocument.Parse(SelectedDevice.RawDiscoveryData);
            if (!doc.RootElement.TryGetProperty("ovrc", out var ovrcElement))
                return;

            using var stream = new System.IO.MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();

                // Copy all existing properties, updating the name in ovrc
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (prop.Name == "ovrc")
                    {
                        writer.WritePropertyName("ovrc");
                        writer.WriteStartObject();

                        foreach (var ovrcProp in ovrcElement.EnumerateObject())
                        {
                            if (ovrcProp.Name == "name" || ovrcProp.Name == "Name")
                            {
                                writer.WriteString(ovrcProp.Name, newName);
                            }
                            else
                            {
                                ovrcProp.WriteTo(writer);
                            }
                        }

                        writer.WriteEndObject();
                    }
                    else
                    {
                        prop.WriteTo(writer);
                    }
                }

                writer.WriteEndObject();
            }

            SelectedDevice.RawDiscoveryData = System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to update device name in RawDiscoveryData");
        }
    }

    private async Task LoadOvrCOutletsAsync()
    {
        _logger?.LogDebug("LoadOvrCOutletsAsync called for device {IP}", SelectedDevice?.IpAddress);

        // Cancel any previous load
        _outletLoadCts?.Cancel();
        _outletLoadCts = new CancellationTokenSource();
        var ct = _outletLoadCts.Token;

        var deviceId = GetOvrCDeviceId();
        _logger?.LogDebug("GetOvrCDeviceId returned: {DeviceId}", deviceId ?? "(null)");

        // Without an OvrC id or manager, the outlet list is emptied and no timer starts.
        if (deviceId == null || _ovrcManager == null)
        {
            _logger?.LogDebug("Outlet loading skipped: deviceId={DeviceId}, ovrcManager={HasManager}",
                deviceId ?? "(null)", _ovrcManager != null);
            OvrCOutlets = [];
            OnPropertyChanged(nameof(HasOvrCOutlets));
            return;
        }

        IsLoadingOutlets = true;
        _logger?.LogDebug("Starting OvrC outlet load for device {DeviceId}", deviceId);

        try
        {
            // The connection is made lazily on the first load that needs it. Cancellation during
            // connect ends in the cancelled branch.
            if (!_ovrcManager.IsConnected)
            {
                _logger?.LogDebug("OvrC manager not connected, connecting...");
                // ConfigureAwait(true) preserves Avalonia UI context; safe because we're not blocking - just awaiting I/O on background threads
                await _ovrcManager.ConnectAsync(ct).ConfigureAwait(true);
            }

            _logger?.LogDebug("Calling GetOutletsAsync for device {DeviceId}", deviceId);
            var outlets = await _ovrcManager.Outlets.GetOutletsAsync(deviceId, ct).ConfigureAwait(true);

            // A newer selection cancels this token, so a superseded load returns here and leaves
            // the newer load's list alone. The check runs on the UI thread after the await
            // resumes.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            _logger?.LogDebug("Retrieved {Count} outlets for device {DeviceId}", outlets.Count, deviceId);
            // Each outlet view model is bound to this device id and the outlet service.
            var outletVms = outlets.Select(o => new OutletViewModel(_ovrcManager.Outlets, deviceId, o, _logger)).ToList();
            OvrCOutlets = outletVms;
            OnPropertyChanged(nameof(HasOvrCOutlets));
            _logger?.LogInformation("Loaded {Count} OvrC outlets for device {DeviceId}", outletVms.Count, deviceId);

            // Start periodic refresh timer if we have outlets
            if (outletVms.Count > 0)
            {
                // The timer runs only when there is at least one outlet to refresh.
                StartOutletRefreshTimer(deviceId);
            }
        }
        catch (OperationCanceledException)
        {
            _logger?.LogDebug("Outlet loading cancelled for device {DeviceId}", deviceId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to load OvrC outlets for device {DeviceId}", deviceId);
            // A failed load shows no outlets rather than a stale list.
            OvrCOutlets = [];
        }
        finally
        {
            IsLoadingOutlets = false;
        }
    }

    /// <summary>
    /// Starts a periodic timer to refresh outlet states from the API.
    /// </summary>
    private void StartOutletRefreshTimer(string deviceId)
    {
        // Any earlier timer is stopped so only one ever ticks.
        StopOutletRefreshTimer();
        // RefreshOutletsAsync reads the device id only from this field, not from the current
        // selection.
        _currentOvrCDeviceId = deviceId;

        _outletRefreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };

        // DispatcherTimer ticks on the UI thread, so outlet view models are updated there without
        // marshaling.
        _outletRefreshTimer.Tick += async (s, e) => await RefreshOutletsAsync();
        _outletRefreshTimer.Start();
        _logger?.LogDebug("Started outlet refresh timer for device {DeviceId}", deviceId);
    }

    /// <summary>
    /// Stops the outlet refresh timer.
    /// </summary>
    private void StopOutletRefreshTimer()
    {
        if (_outletRefreshTimer != null)
        {
            _outletRefreshTimer.Stop();
            _outletRefreshTimer = null;
            _logger?.LogDebug("Stopped outlet refresh timer for device {DeviceId}", _currentOvrCDeviceId);
        }
        // Clearing the id makes any tick that still arrives after stopping return early in
        // RefreshOutletsAsync.
        _currentOvrCDeviceId = null;
    }

    /// <summary>
    /// Pauses the outlet refresh timer (e.g., when window loses focus).
    /// </summary>
    public void PauseOutletRefreshTimer()
    {
        // The flag is also checked in RefreshOutletsAsync, so a tick already queued when pausing
        // still does nothing. A timer started later by a new device load keeps ticking but skips
        // until resume.
        _outletRefreshPaused = true;
        _outletRefreshTimer?.Stop();
        _logger?.LogDebug("Paused outlet refresh timer");
    }

    /// <summary>
    /// Resumes the outlet refresh timer (e.g., when window gains focus).
    /// </summary>
    public void ResumeOutletRefreshTimer()
    {
        _outletRefreshPaused = false;
        // With no timer (no outlets loaded), resuming only clears the flag.
        _outletRefreshTimer?.Start();
        _logger?.LogDebug("Resumed outlet refresh timer");
    }

    /// <summary>
    /// Refreshes outlet states from the API.
    /// </summary>
    private async Task RefreshOutletsAsync()
    {
        // Skip if paused (window not focused)
        if (_outletRefreshPaused)
            return;

        if (_currentOvrCDeviceId == null || _ovrcManager == null)
            return;

        try
        {
            // Results are matched by outlet number. Outlets missing from the current list are
            // ignored, and a refresh never adds or removes outlets.
            var outlets = await _ovrcManager.Outlets.GetOutletsAsync(_currentOvrCDeviceId).ConfigureAwait(true);
            _logger?.LogDebug("RefreshOutletsAsync: received {Count} outlets: [{OutletList}]",
                outlets.Count,
                string.Join(", ", outlets.Select(o => $"#{o.OutletNumber}:{o.Name}")));

            foreach (var outlet in outlets)
            {
                var outletVm = OvrCOutlets.FirstOrDefault(o => o.OutletNumber == outlet.OutletNumber);
                outletVm?.UpdateFromOutlet(outlet);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level only, and the next tick tries again.
            _logger?.LogDebug(ex, "Failed to refresh outlets for device {DeviceId}", _currentOvrCDeviceId);
        }
    }

    private async Task ValidateAndUpdateUrlsAsync()
    {
        _urlValidationCts?.Cancel();
        _urlValidationCts = new CancellationTokenSource();
        var ct = _urlValidationCts.Token;

        // First, generate URLs from device data
        var candidateUrls = GenerateDeviceUrls();

        // Without a validation service, the candidates are shown unvalidated.
        if (_urlValidationService == null || candidateUrls.Count == 0)
        {
            // No validation service or no URLs to validate
            DeviceUrls = candidateUrls;
            return;
        }

        try
        {
            // Set optimistic URLs immediately so UI updates without delay
            DeviceUrls = candidateUrls;

            // Validate URLs (which may add latency)
            var validUrlSet = await _urlValidationService.ValidateUrlsAsync(
                candidateUrls.Select(u => u.Url),
                ct).ConfigureAwait(true);

            // A newer call has superseded this one, and its list must not be overwritten.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Filter to only valid URLs
            var validUrls = candidateUrls
                .Where(u => validUrlSet.Contains(u.Url))
                .ToList();

            // Only update if something changed (some URLs were filtered out)
            if (validUrls.Count != candidateUrls.Count)
            {
                DeviceUrls = validUrls;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled, ignore
        }
        catch
        {
            // Validation failed, keep optimistic URLs
        }
    }

    #region IDisposable

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Repeated calls do nothing after the first.
        if (_disposed)
            return;

        if (disposing)
        {
            // Stop outlet refresh timer
            StopOutletRefreshTimer();

            // Cancel and dispose URL validation
            _urlValidationCts?.Cancel();
            _urlValidationCts?.Dispose();

            // Cancel and dispose outlet loading
            _outletLoadCts?.Cancel();
            _outletLoadCts?.Dispose();

            // Unsubscribe from device property changes
            if (SelectedDevice != null)
            {
                // The subscription made in OnSelectedDeviceChanged is removed so the device no
                // longer references this view model.
                SelectedDevice.PropertyChanged -= OnDevicePropertyChanged;
            }
        }

        _disposed = true;
    }

    #endregion
}
