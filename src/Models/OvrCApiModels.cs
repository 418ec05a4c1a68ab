/*
 * Data shapes for the OvrC cloud API: login and refresh tokens, devices, WattBox outlets and their
 * settings, response envelopes, and request bodies. Properties without a JsonPropertyName take the
 * serializer's naming policy. Properties marked JsonIgnore are computed or set locally and are
 * never sent or received.
 */
using System.Text.Json.Serialization;

namespace Perceptron.Models;

public class OvrCAuthToken
{
    public string AccessToken { get; set; } = string.Empty;
    public string? RefreshToken { get; set; }
    public int ExpiresIn { get; set; }

    /// <summary>
    /// Not read from the response, so it stays at DateTime.MinValue until code sets it. With that
    /// default, IsExpired is true.
    /// </summary>
    [JsonIgnore]
    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// Compares against UtcNow, so ExpiresAt must hold a UTC time for the check to be right.
    /// </summary>
    [JsonIgnore]
    public bool IsExpired => DateTime.UtcNow >= ExpiresAt;
}

public class OvrCLoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class OvrCRefreshRequest
{
    public string RefreshToken { get; set; } = string.Empty;
}

public class OvrCDevice
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? MacAddress { get; set; }
    public string? IpAddress { get; set; }
    public string? Model { get; set; }
    public string? Manufacturer { get; set; }
    public string? LocationId { get; set; }
    /// <summary>
    /// HasOutletControl matches "PDU" anywhere in DeviceType and "WattBox" anywhere in Model,
    /// ignoring case, or a Model beginning with "WB-". For example, a Model of "WB-800" or "wattbox
    /// 300" gives true, while a null DeviceType with a null Model gives false.
    /// </summary>
    public string? DeviceType { get; set; }

    /// <summary>
    /// Power distribution units (WattBox) have switchable outlets.
    /// </summary>
    [JsonIgnore]
    public bool HasOutletControl =>
        (DeviceType?.Contains("PDU", StringComparison.OrdinalIgnoreCase) ?? false) ||
        (Model?.Contains("WattBox", StringComparison.OrdinalIgnoreCase) ?? false) ||
        (Model?.StartsWith("WB-", StringComparison.OrdinalIgnoreCase) ?? false);
}

public class OvrCOutlet
{
    public int OutletNumber { get; set; }
    public string Name { get; set; } = string.Empty;
    public OvrCOutletState State { get; set; }
    public OvrCOutletMethod Method { get; set; }
    public int PowerOnDelay { get; set; }
    public bool Locked { get; set; }
    public double? PowerWatts { get; set; }
    public double? CurrentAmps { get; set; }
    public double? Voltage { get; set; }
    public double? EnergyKwh { get; set; }
}

public class OvrCError
{
    public string? Code { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Generic envelope whose payload type is T. Data is nullable, so an absent payload deserializes as
/// null instead of failing.
/// </summary>
public class OvrCApiResponse<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    public OvrCError? Error { get; set; }
}

/// <summary>
/// A missing "items" key gives null, not an empty list.
/// </summary>
public class OvrCItemsResponse<T>
{
    public List<T>? Items { get; set; }
}

public class OvrCDeviceFindResponse
{
    public string? MacAddress { get; set; }
    public string? Model { get; set; }
    public string? Type { get; set; }
    public string? Brand { get; set; }

    /// <summary>
    /// The only member here given an explicit JSON name, because the API sends this key in
    /// snake_case.
    /// </summary>
    [JsonPropertyName("claim_info")]
    public List<OvrCClaimInfo>? ClaimInfo { get; set; }
}

public class OvrCClaimInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string? LanAddress { get; set; }
    public string? LocationId { get; set; }
    public string? Location { get; set; }
}

public class OvrCDeviceRenameRequest
{
    public string DeviceId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class OvrCWattBoxOutletRequest
{
    public string DeviceId { get; set; } = string.Empty;
    public int Outlet { get; set; }
}

public class OvrCWattBoxOutletConfigRequest
{
    public string DeviceId { get; set; } = string.Empty;
    public List<OvrCWattBoxOutletConfigItem> Outlets { get; set; } = new();
}

public class OvrCWattBoxOutletConfigItem
{
    public int Number { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Carries the outlet method as text, whereas OvrCOutlet.Method is the OvrCOutletMethod enum.
    /// </summary>
    public string OutletMethod { get; set; } = string.Empty;
    public int PowerOnDelay { get; set; }
}

public class OvrCOutletControlRequest
{
    public int OutletNumber { get; set; }
    public OvrCOutletState State { get; set; }
}
