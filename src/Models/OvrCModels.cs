/*
 * Data shapes for replies from the OvrC API, read by System.Text.Json, whose JsonPropertyName
 * attributes map each wire key to a property, plus an exception for failed sign-in. Device status
 * uses snake_case keys while the other types use camelCase, so a key must match its attribute
 * exactly or the property keeps its default. String properties default to empty and lists to new
 * empty lists, so a missing key leaves them non-null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Perceptron.Models;

/// <summary>
/// Location/customer from OvrC API
/// </summary>
public class OvrCLocation
{
    /// <summary>
    /// The wire key customerId fills Id, so a location is identified by its customer id.
    /// </summary>
    [JsonPropertyName("customerId")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("customerName")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("address")]
    public string? Address { get; set; }

    [JsonPropertyName("timezone")]
    public string Timezone { get; set; } = string.Empty;

    [JsonPropertyName("deviceCount")]
    public int DeviceCount { get; set; }

    [JsonPropertyName("onlineCount")]
    public int OnlineCount { get; set; }

    [JsonPropertyName("offlineCount")]
    public int OfflineCount { get; set; }
}

/// <summary>
/// Device status from OvrC API
/// </summary>
public class OvrCDeviceStatus
{
    [JsonPropertyName("online")]
    public bool Online { get; set; }

    /// <summary>
    /// Nullable so an absent reading stays null instead of reading as 0.
    /// </summary>
    [JsonPropertyName("signal_strength")]
    public int? SignalStrength { get; set; }

    [JsonPropertyName("uptime_seconds")]
    public long? UptimeSeconds { get; set; }

    [JsonPropertyName("last_reboot")]
    public DateTime? LastReboot { get; set; }

    [JsonPropertyName("connection_type")]
    public string ConnectionType { get; set; } = string.Empty;
}

/// <summary>
/// Exception thrown when OvrC authentication fails
/// </summary>
public class OvrCAuthenticationException : Exception
{
	public OvrCAuthenticationException(string message) : base(message) { }
	/// <summary>
	/// Keeps the caught error as InnerException so its stack and cause survive.
	/// </summary>
	public OvrCAuthenticationException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// WattBox outlet configuration from OvrC API
/// </summary>
public class OvrCWattBoxOutletConfig
{
    [JsonPropertyName("message")]
    public WattBoxMessage? Message { get; set; }

    /// <summary>
    /// Held as raw text here, unlike the parsed DateTime? on OvrCWattBoxStatus.
    /// </summary>
    [JsonPropertyName("dateTime")]
    public string? DateTime { get; set; }

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("outlets")]
    public List<WattBoxOutlet> Outlets { get; set; } = new();
}

/// <summary>
/// WattBox device status from OvrC API
/// </summary>
public class OvrCWattBoxStatus
{
    /// <summary>
    /// Whole numbers only; a fractional JSON value fails deserialization into int.
    /// </summary>
    [JsonPropertyName("powerValue")]
    public int PowerValue { get; set; }

    [JsonPropertyName("currentValue")]
    public int CurrentValue { get; set; }

    [JsonPropertyName("voltageValue")]
    public int VoltageValue { get; set; }

    [JsonPropertyName("dateTime")]
    public DateTime? DateTime { get; set; }

    /// <summary>
    /// Three parallel per-outlet lists; nothing here makes their lengths agree.
    /// </summary>
    [JsonPropertyName("outletPower")]
    public List<int> OutletPower { get; set; } = new();

    [JsonPropertyName("outletCurrent")]
    public List<int> OutletCurrent { get; set; } = new();

    [JsonPropertyName("outletStatus")]
    public List<bool> OutletStatus { get; set; } = new();
}
