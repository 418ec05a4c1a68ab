using System.Security.Cryptography;
using System.Text;

namespace Perceptron.Services.Firewall.SonicWall;

/// <summary>
/// SonicWall-specific cryptographic operations.
/// Implements the PAGE_SEED (MD5) and SessId (SHA-1 + XOR) algorithms.
/// </summary>
internal static class SonicWallCrypto
{
    /// <summary>
    /// Compute PAGE_SEED from param2 + password using MD5.
    /// Returns hex-encoded MD5 hash.
    /// </summary>
    public static string ComputePageSeedHex(string param2, string password)
    {
        var data = Encoding.UTF8.GetBytes(param2 + password);
        var hash = MD5.HashData(data);
        // Lower-case hex matters: DecryptSessionId feeds these characters back in as raw text.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Convert raw string (may contain chars > 255) to hex string.
    /// Each character is converted to its hex ordinal value.
    /// </summary>
    private static string RstrToHexStr(string input)
    {
        var sb = new StringBuilder();
        foreach (var c in input)
        {
            // No zero padding, so a character below 0x10 yields one digit; for hex-digit input
            // each character always gives two.
            sb.Append(((int)c).ToString("x"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Convert hex string to byte array.
    /// </summary>
    private static byte[] HexStrToBytes(string hex)
    {
        // An odd trailing digit is dropped.
        var bytes = new byte[hex.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        return bytes;
    }

    /// <summary>
    /// Decrypt SessId using SHA-1 + XOR.
    /// Format: "{timestamp}:{pad}{encrypted_bytes}"
    /// </summary>
    public static string DecryptSessionId(string encryptedSessId, string pageSeedHex, string password)
    {
        var colonIdx = encryptedSessId.IndexOf(':');
        if (colonIdx <= 0)
        {
            // No colon or colon at start - return raw
            return encryptedSessId;
        }

        var timestamp = encryptedSessId[..colonIdx];
        // The two hex digits after the colon give how many bytes to decode; "abc:05..." decodes at
        // most 5 bytes.
        var padItems = Convert.ToInt32(encryptedSessId.Substring(colonIdx + 1, 2), 16);
        var dataHex = encryptedSessId[(colonIdx + 3)..];

        // The seed's hex text is hashed as its ASCII codes, e.g. "a1" becomes "6131".
        var pageSeedRaw = RstrToHexStr(pageSeedHex);

        // Encode the password as UTF-8 and reinterpret each byte as a character
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        // Each UTF-8 byte becomes one character so RstrToHexStr emits exactly two digits per byte.
        var passwordLatin1 = string.Concat(passwordBytes.Select(b => (char)b));
        var passwordRaw = RstrToHexStr(passwordLatin1);

        // SHA-1 of (timestamp + pageSeedRaw + passwordRaw)
        var sha1Input = timestamp + pageSeedRaw + passwordRaw;
        // The timestamp is read as hex, so it needs an even number of digits for the input to stay
        // aligned.
        var sha1Data = HexStrToBytes(sha1Input);
        var sha1Hash = SHA1.HashData(sha1Data);
        var sha1Hex = Convert.ToHexString(sha1Hash).ToUpperInvariant();

        // XOR data bytes with SHA-1 bytes
        var dataSb = new StringBuilder();
        for (var i = 0; i < padItems; i++)
        {
            // SHA-1 gives 20 bytes, so at most 20 bytes are decoded whatever the pad count says;
            // short data also ends the loop early.
            if (i * 2 + 2 > dataHex.Length || i * 2 + 2 > sha1Hex.Length)
                break;

            var dataByte = Convert.ToByte(dataHex.Substring(i * 2, 2), 16);
            var shaByte = Convert.ToByte(sha1Hex.Substring(i * 2, 2), 16);
            var xored = (byte)(dataByte ^ shaByte);
            dataSb.Append(xored.ToString("X2"));
        }

        return dataSb.ToString();
    }
}
