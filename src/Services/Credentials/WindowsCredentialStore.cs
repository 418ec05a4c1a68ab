/*
 * Stores credentials in Windows Credential Manager through advapi32 calls, each as a generic
 * credential under the target name "Perceptron:" plus the caller's key. Values are written as
 * UTF-16 bytes and read back the same way. Every structure returned by a successful CredRead is
 * released with CredFree, and the blob buffer built for a write is freed after the call. All
 * methods run synchronously and return completed tasks; reads, deletes and existence checks log or
 * swallow failures, while a failed write throws.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Perceptron.Services.Credentials;

/// <summary>
/// Windows credential storage using Windows Credential Manager (WinCred API).
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsCredentialStore : ICredentialStore
{
    private readonly ILogger<WindowsCredentialStore> _logger;
    private const string TargetPrefix = "Perceptron:";

    public WindowsCredentialStore(ILogger<WindowsCredentialStore> logger)
    {
        _logger = logger;
    }

    public Task<string?> GetAsync(string key)
    {
        // Key "x" is stored and looked up as target "Perceptron:x", the same composition used by
        // every method here.
        var targetName = TargetPrefix + key;

        try
        {
            if (CredRead(targetName, CredType.CRED_TYPE_GENERIC, 0, out var credentialPtr))
            {
                try
                {
                    var credential = Marshal.PtrToStructure<CREDENTIAL>(credentialPtr);
                    // A credential with an empty blob, which an empty string value produces, reads
                    // back as null rather than an empty string.
                    if (credential.CredentialBlobSize > 0 && credential.CredentialBlob != IntPtr.Zero)
                    {
                        var bytes = new byte[credential.CredentialBlobSize];
                        Marshal.Copy(credential.CredentialBlob, bytes, 0, (int)credential.CredentialBlobSize);
                        return Task.FromResult<string?>(System.Text.Encoding.Unicode.GetString(bytes));
                    }
                }
                finally
                {
                    // CredRead allocates the returned structure, so it is freed here even if
                    // copying the blob throws; the decoded string no longer depends on that
                    // memory.
                    CredFree(credentialPtr);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read credential {Key}", key);
        }

        return Task.FromResult<string?>(null);
    }

    public Task SetAsync(string key, string value)
    {
        var targetName = TargetPrefix + key;

        try
        {
            // Encoding.Unicode (UTF-16LE) must match the decoding in GetAsync; for "ab" this
            // yields 4 bytes and a CredentialBlobSize of 4.
            var bytes = System.Text.Encoding.Unicode.GetBytes(value);
            // CRED_PERSIST_LOCAL_MACHINE keeps the credential across logon sessions on this
            // machine, and UserName is filled from the current account.
            var credential = new CREDENTIAL
            {
                Type = CredType.CRED_TYPE_GENERIC,
                TargetName = targetName,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = Marshal.AllocHGlobal(bytes.Length),
                Persist = CredPersist.CRED_PERSIST_LOCAL_MACHINE,
                UserName = Environment.UserName
            };

            try
            {
                Marshal.Copy(bytes, 0, credential.CredentialBlob, bytes.Length);
                // A failed write is logged and throws, like the macOS store, so the caller sees
                // the failure.
                if (!CredWrite(ref credential, 0))
                {
                    var errorCode = Marshal.GetLastWin32Error();
                    _logger.LogError("Failed to write credential {Key}, error code: {Error}", key, errorCode);
                    throw new InvalidOperationException($"Failed to write credential {key}, error code: {errorCode}");
                }
            }
            finally
            {
                // The unmanaged blob is released whether CredWrite succeeds, fails or throws.
                Marshal.FreeHGlobal(credential.CredentialBlob);
            }
        }
        catch (Exception ex)
        {
            // This also catches the InvalidOperationException thrown above, so a failed write is
            // logged twice before the exception reaches the caller.
            _logger.LogError(ex, "Failed to store credential {Key}", key);
            throw;
        }

        return Task.CompletedTask;
    }

    public Task DeleteAsync(string key)
    {
        var targetName = TargetPrefix + key;

        try
        {
            // CredDelete reports failure through its return value, and SetLastError on the import
            // makes GetLastWin32Error return the code from this call.
            if (!CredDelete(targetName, CredType.CRED_TYPE_GENERIC, 0))
            {
                var errorCode = Marshal.GetLastWin32Error();
                // Error code 1168 means "Element not found" which is fine for delete
                if (errorCode != 1168)
                {
                    _logger.LogWarning("Failed to delete credential {Key}, error code: {Error}", key, errorCode);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete credential {Key}", key);
        }

        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string key)
    {
        var targetName = TargetPrefix + key;

        try
        {
            // The structure is read only to learn that it exists, then freed at once; any error
            // counts as absent.
            if (CredRead(targetName, CredType.CRED_TYPE_GENERIC, 0, out var credentialPtr))
            {
                CredFree(credentialPtr);
                return Task.FromResult(true);
            }
        }
        catch
        {
            // Ignore errors
        }

        return Task.FromResult(false);
    }

    #region Windows API

    /// <summary>
    /// Only the members used here are declared; their numeric values are the WinCred constants the
    /// native API expects.
    /// </summary>
    private enum CredType : uint
    {
        CRED_TYPE_GENERIC = 1,
    }

    private enum CredPersist : uint
    {
        CRED_PERSIST_LOCAL_MACHINE = 2,
    }

    /// <summary>
    /// Field order and types follow the native CREDENTIALW layout, and CharSet.Unicode marshals the
    /// string fields as UTF-16 pointers; reordering fields would corrupt every call that passes
    /// this structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public CredType Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public CredPersist Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredRead", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, CredType type, uint reservedFlag, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredWrite", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite([In] ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDelete", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, CredType type, uint flags);

    /// <summary>
    /// Frees memory that CredRead allocated; GetAsync and ExistsAsync each call it once after every
    /// successful read.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
    private static extern void CredFree(IntPtr cred);

    #endregion
}
