namespace Perceptron.Models;

/// <summary>
/// SNMP protocol version.
/// </summary>
public enum SnmpVersion
{
    /// <summary>
    /// V1 and V2c authenticate by community string; only V3 uses the protocol settings.
    /// </summary>
    V1,
    V2c,
    V3
}
