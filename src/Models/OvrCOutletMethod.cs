namespace Perceptron.Models;

/// <summary>
/// Method for outlet control in OvrC cloud.
/// Determines which action(s) to execute when outlet action is triggered.
/// </summary>
public enum OvrCOutletMethod
{
    /// <summary>
    /// Turn the outlet on.
    /// </summary>
    Enabled,

    /// <summary>
    /// Turn the outlet off.
    /// </summary>
    Disabled,

    /// <summary>
    /// Power cycle the outlet.
    /// </summary>
    ResetOnly
}
