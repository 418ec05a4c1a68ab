namespace Perceptron.Models.Firewall;

/// <summary>
/// Supported firewall/router types.
/// </summary>
public enum FirewallType
{
    /// <summary>
    /// SonicWall TZ with firmware 6.x.
    /// </summary>
    SonicWall6x,

    /// <summary>
    /// SonicWall TZ with firmware 7.x/Gen 7.
    /// </summary>
    SonicWall7x,

    /// <summary>
    /// Fortinet FortiGate (uses FortiOS API).
    /// </summary>
    FortiGate,

    /// <summary>
    /// Ubiquiti UniFi Gateway (UCG, UDM, UDM-Pro, etc.).
    /// </summary>
    UniFi,

    /// <summary>
    /// pfSense router.
    /// </summary>
    PfSense,

    /// <summary>
    /// MikroTik RouterOS (uses RouterOS REST API).
    /// </summary>
    MikroTik
}
