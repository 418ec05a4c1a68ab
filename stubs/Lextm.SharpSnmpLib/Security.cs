// Stand-in for Lextm.SharpSnmpLib, written from the callers in src/ (SnmpScanner, SnmpTableWalker).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security;

public interface IAuthenticationProvider
{
    // RFC 3414 A.2: password to key, localized to the engine id.
    internal byte[] Localize(byte[] password, byte[] engineId);
    // HMAC-xxx-96 over the whole message; null when there is no authentication.
    internal byte[]? Sign(byte[] engineId, byte[] message);
}

public interface IPrivacyProvider
{
    internal IAuthenticationProvider Auth { get; }
    // Returns the ciphertext and msgPrivacyParameters; null when there is no privacy.
    internal (byte[] Data, byte[] Params)? Encrypt(byte[] plain, byte[] engineId, int boots, int time);
    internal byte[] Decrypt(byte[] cipher, byte[] engineId, int boots, int time, byte[] parameters);
}

internal sealed class HashAuth(HashAlgorithmName alg, OctetString phrase)
{
    private readonly ConcurrentDictionary<string, byte[]> _keys = new();

    public byte[] Localize(byte[] password, byte[] engineId) =>
        _keys.GetOrAdd(Convert.ToHexString(password) + "/" + Convert.ToHexString(engineId), _ =>
        {
            if (password.Length == 0) throw new ArgumentException("SNMPv3 password must not be empty");
            using var h = IncrementalHash.CreateHash(alg);
            var block = new byte[64];
            for (long i = 0; i < 1048576; i += 64)
            {
                for (int j = 0; j < 64; j++) block[j] = password[(i + j) % password.Length];
                h.AppendData(block);
            }
            var ku = h.GetHashAndReset();
            h.AppendData(ku);
            h.AppendData(engineId);
            h.AppendData(ku);
            return h.GetHashAndReset();
        });

    public byte[] Sign(byte[] engineId, byte[] message) =>
        CryptographicOperations.HmacData(alg, Localize(phrase.Bytes, engineId), message)[..12];
}

public sealed class MD5AuthenticationProvider(OctetString phrase) : IAuthenticationProvider
{
    private readonly HashAuth _h = new(HashAlgorithmName.MD5, phrase);
    byte[] IAuthenticationProvider.Localize(byte[] password, byte[] engineId) => _h.Localize(password, engineId);
    byte[]? IAuthenticationProvider.Sign(byte[] engineId, byte[] message) => _h.Sign(engineId, message);
}

public sealed class SHA1AuthenticationProvider(OctetString phrase) : IAuthenticationProvider
{
    private readonly HashAuth _h = new(HashAlgorithmName.SHA1, phrase);
    byte[] IAuthenticationProvider.Localize(byte[] password, byte[] engineId) => _h.Localize(password, engineId);
    byte[]? IAuthenticationProvider.Sign(byte[] engineId, byte[] message) => _h.Sign(engineId, message);
}

public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
{
    public static DefaultAuthenticationProvider Instance { get; } = new();
    private DefaultAuthenticationProvider() { }
    byte[] IAuthenticationProvider.Localize(byte[] password, byte[] engineId) =>
        throw new NotSupportedException("privacy requires an authentication protocol");
    byte[]? IAuthenticationProvider.Sign(byte[] engineId, byte[] message) => null;
}

public sealed class DefaultPrivacyProvider(IAuthenticationProvider auth) : IPrivacyProvider
{
    IAuthenticationProvider IPrivacyProvider.Auth => auth;
    (byte[] Data, byte[] Params)? IPrivacyProvider.Encrypt(byte[] plain, byte[] engineId, int boots, int time) => null;
    /// <summary>
    /// Decrypt throws here, unlike SharpSnmpLib's DefaultPrivacyProvider, which hands the data back
    /// unchanged when no privacy protocol is set.
    /// </summary>
    byte[] IPrivacyProvider.Decrypt(byte[] cipher, byte[] engineId, int boots, int time, byte[] parameters) =>
        throw new NotSupportedException("encrypted message but no privacy protocol configured");
}

// RFC 3414 8.1.1: CBC-DES; key = first 8 octets of the localized key, pre-IV = next 8,
// salt = engineBoots | local counter, IV = pre-IV XOR salt.
public sealed class DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider
{
    private static int _counter = Random.Shared.Next();

    IAuthenticationProvider IPrivacyProvider.Auth => auth;

    (byte[] Data, byte[] Params)? IPrivacyProvider.Encrypt(byte[] plain, byte[] engineId, int boots, int time)
    {
        var salt = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(salt, boots);
        BinaryPrimitives.WriteInt32BigEndian(salt.AsSpan(4), Interlocked.Increment(ref _counter));
        var padded = new byte[(plain.Length + 7) / 8 * 8];
        plain.CopyTo(padded, 0);
        using var des = Create(engineId, salt, out var iv);
        return (des.EncryptCbc(padded, iv, PaddingMode.None), salt);
    }

    byte[] IPrivacyProvider.Decrypt(byte[] cipher, byte[] engineId, int boots, int time, byte[] parameters)
    {
        if (parameters.Length != 8 || cipher.Length % 8 != 0) throw new FormatException("bad DES privacy parameters");
        using var des = Create(engineId, parameters, out var iv);
        return des.DecryptCbc(cipher, iv, PaddingMode.None);
    }

    private DES Create(byte[] engineId, byte[] salt, out byte[] iv)
    {
        var key = auth.Localize(phrase.Bytes, engineId);
        iv = new byte[8];
        for (int i = 0; i < 8; i++) iv[i] = (byte)(key[8 + i] ^ salt[i]);
        var des = DES.Create();
        des.Key = key[..8];
        return des;
    }
}

// RFC 3826: AES-128 in CFB-128; key = first 16 octets of the localized key,
// IV = engineBoots | engineTime | 64-bit local salt, no padding.
public sealed class AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider
{
    private static long _salt = Random.Shared.NextInt64();

    IAuthenticationProvider IPrivacyProvider.Auth => auth;

    (byte[] Data, byte[] Params)? IPrivacyProvider.Encrypt(byte[] plain, byte[] engineId, int boots, int time)
    {
        var salt = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(salt, Interlocked.Increment(ref _salt));
        return (Run(plain, engineId, boots, time, salt, encrypt: true), salt);
    }

    byte[] IPrivacyProvider.Decrypt(byte[] cipher, byte[] engineId, int boots, int time, byte[] parameters)
    {
        if (parameters.Length != 8) throw new FormatException("bad AES privacy parameters");
        return Run(cipher, engineId, boots, time, parameters, encrypt: false);
    }

    private byte[] Run(byte[] data, byte[] engineId, int boots, int time, byte[] salt, bool encrypt)
    {
        var iv = new byte[16];
        BinaryPrimitives.WriteInt32BigEndian(iv, boots);
        BinaryPrimitives.WriteInt32BigEndian(iv.AsSpan(4), time);
        salt.CopyTo(iv, 8);
        using var aes = Aes.Create();
        aes.Key = auth.Localize(phrase.Bytes, engineId)[..16];
        // CFB is a stream mode: pad to whole blocks for the API, then cut back to the input length.
        var padded = new byte[(data.Length + 15) / 16 * 16];
        data.CopyTo(padded, 0);
        var output = encrypt
            ? aes.EncryptCfb(padded, iv, PaddingMode.None, 128)
            : aes.DecryptCfb(padded, iv, PaddingMode.None, 128);
        return output[..data.Length];
    }
}
