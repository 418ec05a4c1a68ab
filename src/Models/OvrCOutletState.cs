using System.Text.Json.Serialization;

namespace Perceptron.Models;

/// <summary>
/// State of an individual outlet on an OvrC Pro PDU.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OvrCOutletState>))]
public enum OvrCOutletState
{
    /// <summary>
    /// Outlet is off.
    /// </summary>
    Off,

    /// <summary>
    /// Outlet is on.
    /// </summary>
    On,

    /// <summary>
    /// Outlet is power cycling.
    /// </summary>
    Cycling,

    /// <summary>
    /// Outlet state is unknown or not yet fetched.
    /// </summary>
    Unknown
}
