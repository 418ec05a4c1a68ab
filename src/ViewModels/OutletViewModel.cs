using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Services.OvrC;
using System;
using System.Threading.Tasks;

namespace Perceptron.ViewModels;

/// <summary>
/// ViewModel for a single OvrC outlet.
/// </summary>
public partial class OutletViewModel : ViewModelBase
{
    private const int MaxNameLength = 31;
    private const int NameChangeGracePeriodSeconds = 10; // Don't update from API for this long after a name change
    private readonly IOvrCOutletService _outletService;
    private readonly string _deviceId;
    private readonly ILogger? _logger;
    private bool _isUpdating;
    private DateTime? _lastNameChangeTime;

    [ObservableProperty]
    private int _outletNumber;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditMethodIndex))]
    private OvrCOutletMethod _editMethod;

    /// <summary>
    /// Gets or sets the edit method as an index (0=Enabled, 1=Disabled, 2=ResetOnly)
    /// </summary>
    public int EditMethodIndex
    {
        // Any method other than Disabled or ResetOnly maps to index 0.
        get => EditMethod switch
        {
            OvrCOutletMethod.Disabled => 1,
            OvrCOutletMethod.ResetOnly => 2,
            _ => 0
        };
        set
        {
            // Any index other than 1 or 2, including negatives, selects Enabled.
            EditMethod = value switch
            {
                1 => OvrCOutletMethod.Disabled,
                2 => OvrCOutletMethod.ResetOnly,
                _ => OvrCOutletMethod.Enabled
            };
            OnPropertyChanged();
        }
    }

    [ObservableProperty]
    private int _editPowerOnDelay = 1;

    /// <summary>
    /// Gets a display string for power consumption.
    /// </summary>
    public string PowerDisplay => PowerWatts.HasValue ? $"{PowerWatts:F1}W" : string.Empty;

    /// <summary>
    /// Gets a display string for current draw.
    /// </summary>
    public string AmpsDisplay => CurrentAmps.HasValue ? $"{CurrentAmps:F2}A" : string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateText))]
    private bool _isOn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggle), nameof(CanCycle), nameof(IsDisabled))]
    private bool _isLocked;

    /// <summary>
    /// Toggling needs Enabled, while cycling also allows ResetOnly. A lock blocks both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggle), nameof(CanCycle), nameof(IsDisabled))]
    private OvrCOutletMethod _method;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateText))]
    private bool _isCycling;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PowerOnDelayText))]
    private int _powerOnDelay = 1;

    /// <summary>
    /// Gets a display string for the power-on delay.
    /// </summary>
    public string PowerOnDelayText => $"Delay {PowerOnDelay}s";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PowerDisplay))]
    private double? _powerWatts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AmpsDisplay))]
    private double? _currentAmps;

    [ObservableProperty]
    private double? _voltage;

    [ObservableProperty]
    private double? _energyKwh;

    public OutletViewModel(
        IOvrCOutletService outletService,
        string deviceId,
        OvrCOutlet outlet,
        ILogger? logger = null)
    {
        _outletService = outletService;
        _deviceId = deviceId;
        _logger = logger;

        _outletNumber = outlet.OutletNumber;
        _name = string.IsNullOrEmpty(outlet.Name) ? $"Outlet {outlet.OutletNumber}" : outlet.Name;
        _isOn = outlet.State == OvrCOutletState.On;
        _isLocked = outlet.Locked;
        _isCycling = outlet.State == OvrCOutletState.Cycling;
        _method = outlet.Method;
        // A delay of zero or less is shown as 1, the lower bound used when saving.
        _powerOnDelay = outlet.PowerOnDelay > 0 ? outlet.PowerOnDelay : 1;
        _powerWatts = outlet.PowerWatts;
        _currentAmps = outlet.CurrentAmps;
        _voltage = outlet.Voltage;
        _energyKwh = outlet.EnergyKwh;
    }

    /// <summary>
    /// Gets the display text for the current state.
    /// </summary>
    public string StateText => IsCycling ? "Cycling..." : (IsOn ? "On" : "Off");

    /// <summary>
    /// Gets whether this outlet can be toggled (enabled and not locked).
    /// </summary>
    public bool CanToggle => Method == OvrCOutletMethod.Enabled && !IsLocked;

    /// <summary>
    /// Gets whether this outlet can be cycled.
    /// </summary>
    public bool CanCycle => Method != OvrCOutletMethod.Disabled && !IsLocked;

    /// <summary>
    /// Gets whether this outlet is disabled.
    /// </summary>
    public bool IsDisabled => Method == OvrCOutletMethod.Disabled;

    /// <summary>
    /// Starts editing this outlet.
    /// </summary>
    public void StartEditing()
    {
        // Copies the current values so HasChanges starts out false.
        EditName = Name;
        EditMethod = Method;
        EditPowerOnDelay = PowerOnDelay;
        IsEditing = true;
    }

    /// <summary>
    /// Cancels editing and discards changes.
    /// </summary>
    public void CancelEditing()
    {
        // Resets to defaults; StartEditing reloads real values before the next edit.
        IsEditing = false;
        EditName = string.Empty;
        EditMethod = OvrCOutletMethod.Enabled;
        EditPowerOnDelay = 1;
    }

    /// <summary>
    /// Gets whether there are unsaved changes.
    /// </summary>
    public bool HasChanges => IsEditing && (EditName.Trim() != Name || EditMethod != Method || EditPowerOnDelay != PowerOnDelay);

    /// <summary>
    /// Applies edited values to the outlet.
    /// </summary>
    public void ApplyEditedValues()
    {
        if (!IsEditing)
            return;

        // Trim and ensure proper length
        var newName = EditName.Trim();
        // Truncates after trimming. For example, a 40-character name keeps its first 31
        // characters.
        if (newName.Length > MaxNameLength)
            newName = newName.Substring(0, MaxNameLength);

        Name = newName;
        Method = EditMethod;
        // Same 1 to 600 range as GetEditedPowerOnDelay. For example, 0 becomes 1 and 900 becomes
        // 600.
        PowerOnDelay = Math.Clamp(EditPowerOnDelay, 1, 600);
        // The grace period starts on every apply, even when only the method or delay changed.
        _lastNameChangeTime = DateTime.UtcNow; // Start grace period to prevent stale API updates
        IsEditing = false;
    }

    /// <summary>
    /// Gets the outlet number (used ID for API calls).
    /// </summary>
    public int GetOutletNumber()
    {
        return OutletNumber;
    }

    /// <summary>
    /// Gets the edited name for saving.
    /// </summary>
    public string GetEditedName()
    {
        var name = EditName.Trim();
        // Must trim and truncate exactly like ApplyEditedValues. Otherwise the saved name and the
        // displayed name differ, and the grace-period match can never clear early.
        return name.Length > MaxNameLength ? name.Substring(0, MaxNameLength) : name;
    }

    /// <summary>
    /// Gets the edited method for saving.
    /// </summary>
    public OvrCOutletMethod GetEditedMethod()
    {
        return EditMethod;
    }

    /// <summary>
    /// Gets the edited PowerOnDelay for saving.
    /// </summary>
    public int GetEditedPowerOnDelay()
    {
        return Math.Clamp(EditPowerOnDelay, 1, 600);
    }

    [RelayCommand]
    private async Task ToggleAsync()
    {
        _logger?.LogInformation("Toggle clicked for outlet {Outlet}: IsOn={IsOn}, CanToggle={CanToggle}, IsUpdating={IsUpdating}",
            OutletNumber, IsOn, CanToggle, _isUpdating);

        if (_isUpdating || !CanToggle)
            return;

        // One flag guards both toggle and cycle, so only one runs at a time. While it is set,
        // UpdateFromOutlet drops refreshes so they cannot overwrite the in-flight state.
        _isUpdating = true;

        try
        {
            bool success;
            if (IsOn)
            {
                _logger?.LogInformation("Outlet {Outlet} is ON, calling TurnOffAsync", OutletNumber);
                success = await _outletService.TurnOffAsync(_deviceId, OutletNumber);
                // IsOn changes only after the service reports success; a false result or an
                // exception leaves it unchanged.
                if (success) IsOn = false;
            }
            else
            {
                _logger?.LogInformation("Outlet {Outlet} is OFF, calling TurnOnAsync", OutletNumber);
                success = await _outletService.TurnOnAsync(_deviceId, OutletNumber);
                if (success) IsOn = true;
            }

            if (!success)
            {
                _logger?.LogWarning("Failed to toggle outlet {DeviceId}/{Outlet}",
                    _deviceId, OutletNumber);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error toggling outlet {DeviceId}/{Outlet}",
                _deviceId, OutletNumber);
        }
        finally
        {
            _isUpdating = false;
        }
    }

    [RelayCommand]
    private async Task CycleAsync()
    {
        if (_isUpdating || !CanCycle)
            return;

        _isUpdating = true;
        // Set before the await so the view shows "Cycling..." at once. A successful cycle never
        // clears it here; it stays true until a refresh reports a state other than Cycling.
        IsCycling = true;

        try
        {
            var success = await _outletService.CycleAsync(_deviceId, OutletNumber, 5);

            if (!success)
            {
                _logger?.LogWarning("Failed to cycle outlet {DeviceId}/{Outlet}",
                    _deviceId, OutletNumber);
                IsCycling = false;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error cycling outlet {DeviceId}/{Outlet}",
                _deviceId, OutletNumber);
            IsCycling = false;
        }
        finally
        {
            _isUpdating = false;
        }
    }

    /// <summary>
    /// Updates this outlet from a new outlet state (for background refresh).
    /// </summary>
    public void UpdateFromOutlet(OvrCOutlet outlet)
    {
        _logger?.LogDebug("UpdateFromOutlet for {Outlet}: IsUpdating={IsUpdating}, IsEditing={IsEditing}, CurrentName='{CurrentName}', NewName='{NewName}'",
            outlet.OutletNumber, _isUpdating, IsEditing, Name, outlet.Name);

        // Skip update if we're in the middle of an operation or editing
        if (_isUpdating || IsEditing)
        {
            _logger?.LogDebug("Skipping update for outlet {Outlet} - IsUpdating={IsUpdating}, IsEditing={IsEditing}",
                outlet.OutletNumber, _isUpdating, IsEditing);
            // The whole snapshot is dropped, power readings included; the next refresh brings them
            // back.
            return;
        }

        // Skip name updates within grace period after a rename (prevents stale API data)
        if (_lastNameChangeTime.HasValue &&
            (DateTime.UtcNow - _lastNameChangeTime.Value).TotalSeconds < NameChangeGracePeriodSeconds)
        {
            // Only update name if API name matches our current name (rename propagated)
            var apiName = string.IsNullOrEmpty(outlet.Name) ? $"Outlet {outlet.OutletNumber}" : outlet.Name;
            if (apiName != Name)
            {
                _logger?.LogDebug("Skipping name update for outlet {Outlet} - in grace period. API name='{ApiName}', keeping='{CurrentName}'",
                    outlet.OutletNumber, apiName, Name);
            }
            else
            {
                // API has caught up, clear the grace period
                _lastNameChangeTime = null;
                _logger?.LogDebug("API name matches for outlet {Outlet}, clearing grace period", outlet.OutletNumber);
            }
        }
        else
        {
            Name = string.IsNullOrEmpty(outlet.Name) ? $"Outlet {outlet.OutletNumber}" : outlet.Name;
        }

        IsOn = outlet.State == OvrCOutletState.On;
        IsLocked = outlet.Locked;
        // This is the only place that ends a successful cycle, because CycleAsync leaves IsCycling
        // true on success.
        IsCycling = outlet.State == OvrCOutletState.Cycling;
        Method = outlet.Method;
        PowerOnDelay = outlet.PowerOnDelay > 0 ? outlet.PowerOnDelay : 1;
        PowerWatts = outlet.PowerWatts;
        CurrentAmps = outlet.CurrentAmps;
        Voltage = outlet.Voltage;
        EnergyKwh = outlet.EnergyKwh;
    }
}
