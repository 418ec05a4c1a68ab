/*
 * Declares a record that pairs a detected firewall Device with the text shown for it, and one part
 * of NetworkManagementViewModel holding the bindable state for comparison results, command
 * execution, switch-command mode and firewall connection settings. Each field marked
 * [ObservableProperty] is turned by the CommunityToolkit.Mvvm source generator into a public
 * property with change notification. The database handle is the shared DatabaseService.Instance.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Perceptron.Models;
using Perceptron.Models.Comparison;
using Perceptron.Models.IPAM;
using Perceptron.Services;
using Perceptron.Services.Database;
using Perceptron.Services.Environment.MacOS;
using Perceptron.Services.Managedpoint;
using Perceptron.Services.OvrC;
using Serilog;
using SnmpData = Perceptron.Models.SNMP.SnmpData;

namespace Perceptron.ViewModels;

/// <summary>
/// As a positional record it gets value equality, so two entries with the same Device and
/// DisplayName compare equal.
/// </summary>
public record DetectedFirewallInfo(Device Device, string DisplayName);

public partial class NetworkManagementViewModel : ViewModelBase
{
    #region Filter Constants
    /// <summary>
    /// These are const, so their values are copied into any assembly that references them, and
    /// changing one means rebuilding those callers.
    /// </summary>
    public const string FilterAll = "ALL";
    public const string FilterOk = "OK";
    public const string FilterNew = "NEW";
    public const string FilterMismatch = "MISMATCH";
    #endregion
    #region Filter Observable Properties

    /// <summary>
    /// The generator makes a public HasResults property from this field and raises PropertyChanged
    /// only when the new value differs, and the same holds for every marked field below.
    /// </summary>
    [ObservableProperty]
    private bool _hasResults;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _okCount;

    [ObservableProperty]
    private int _errorCount;

    [ObservableProperty]
    private int _needingAttentionCount;

    #endregion
    /// <summary>
    /// Uses the shared singleton, so this view model does not own the database service.
    /// </summary>
    private readonly DatabaseService _database = DatabaseService.Instance;

    #region Comparison Results

    /// <summary>
    /// Starts as an empty collection so bindings never see null; assigning a new collection
    /// notifies ComparisonResults, while adding items raises only the collection's own events.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DeviceComparisonResult> _comparisonResults = new();

    [ObservableProperty]
    private DeviceComparisonResult? _selectedResult;

    #endregion

    #region Command Execution State

    [ObservableProperty]
    private bool _isExecutingCommand;

    // Last Result - persists after execution for review
    [ObservableProperty]
    private DeviceCommandsResult? _lastExecutionResult;

    /// <summary>
    /// This flag is independent of LastExecutionResult, so code that sets one has to set the other
    /// to keep them in step.
    /// </summary>
    [ObservableProperty]
    private bool _hasLastResult;

    #endregion

    #region Online/Offline Status (Network Switch Commands)

    /// <summary>
    /// Starts true to match "Online" in SelectedModeText; mode, text and icon are three separate
    /// fields and must be changed together.
    /// </summary>
    [ObservableProperty]
    private bool _isExecutionModeOnline = true; // Default to Online

    [ObservableProperty]
    private string _selectedModeText = "Online";

    [ObservableProperty]
    private string _selectedModeIcon = "CancelOnline";

    #endregion

    #region Firewall Configuration Observable Properties

    [ObservableProperty]
    private ObservableCollection<DetectedFirewallInfo> _detectedFirewalls = new();

    [ObservableProperty]
    private DetectedFirewallInfo? _selectedFirewall;

    [ObservableProperty]
    private string _firewallIpAddress = string.Empty;

    /// <summary>
    /// Zero-based index with no range check here.
    /// </summary>
    [ObservableProperty]
    private int _firewallTypeIndex = 0;

    [ObservableProperty]
    private string _firewallUsername = string.Empty;

    [ObservableProperty]
    private string _firewallPassword = string.Empty;

    [ObservableProperty]
    private bool _isTestingConnection;

    [ObservableProperty]
    private bool _isFirewallConnected;

    [ObservableProperty]
    private string _firewallConnectionStatus = "Not connected";

    #endregion
}
