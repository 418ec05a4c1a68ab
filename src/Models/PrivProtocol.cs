namespace Perceptron.Models;

/// <summary>
/// SNMPv3 privacy (encryption) protocol.
/// </summary>
public enum PrivProtocol
{
    /// <summary>
    /// No encryption; SNMPv3 traffic is then sent in cleartext.
    /// </summary>
    None,
    DES,
    AES
}
