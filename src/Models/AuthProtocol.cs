namespace Perceptron.Models;

/// <summary>
/// SNMPv3 authentication protocol.
/// </summary>
public enum AuthProtocol
{
    /// <summary>
    /// No authentication; SNMPv3 then runs without authentication or privacy.
    /// </summary>
    None,
    MD5,
    SHA
}
