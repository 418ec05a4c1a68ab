using Serilog;

namespace Perceptron.Services.OvrC;

/// <summary>
/// Service for securely storing OvrC credentials.
/// </summary>
public class OvrCSecureStorageService
{
    /// <summary>
    /// Guards the cache and HasCredentials together so readers never see one updated without the
    /// other.
    /// </summary>
    private readonly object _lock = new();
    private OvrCCredentials? _cachedCredentials;

    /// <summary>
    /// Gets whether credentials are currently stored.
    /// </summary>
    public bool HasCredentials { get; private set; }

    /// <summary>
    /// Saves OvrC credentials securely.
    /// </summary>
    /// <param name="username">The OvrC username/email.</param>
    /// <param name="password">The OvrC password.</param>
    /// <returns>True if saved successfully.</returns>
    public async Task<bool> SaveCredentialsAsync(string username, string password)
    {
        // Storage is written first; the cache changes only after the write succeeds, so a failed
        // save leaves the previous state in place.
        try
        {
            var credentials = new OvrCCredentials
            {
                Username = username,
                Password = password
            };

            var json = System.Text.Json.JsonSerializer.Serialize(credentials);
            await SecureStorage.Default.SetAsync(OvrCCredentials.StorageKey, json);

            lock (_lock)
            {
                _cachedCredentials = credentials;
                HasCredentials = true;
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save OvrC credentials to secure storage");
            return false;
        }
    }

    /// <summary>
    /// Retrieves stored OvrC credentials.
    /// </summary>
    /// <returns>The credentials if available and unlocked, null otherwise.</returns>
    public async Task<OvrCCredentials?> GetCredentialsAsync()
    {
        // A cached value short-circuits storage, so changes made to storage elsewhere are not seen
        // until ClearCredentialsAsync runs.
        lock (_lock)
        {
            if (_cachedCredentials != null)
                return _cachedCredentials;
        }

        try
        {
            var json = await SecureStorage.Default.GetAsync(OvrCCredentials.StorageKey);
            // A missing or empty entry returns null and leaves the cache and HasCredentials
            // unchanged.
            if (string.IsNullOrEmpty(json))
                return null;

            var credentials = System.Text.Json.JsonSerializer.Deserialize<OvrCCredentials>(json);
            
            lock (_lock)
            {
                _cachedCredentials = credentials;
                // Credentials that deserialize but fail IsValid are still cached and returned,
                // while HasCredentials reports false.
                HasCredentials = credentials?.IsValid == true;
            }

            return credentials;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to retrieve OvrC credentials from secure storage");
            return null;
        }
    }

    /// <summary>
    /// Clears stored OvrC credentials.
    /// </summary>
    public async Task ClearCredentialsAsync()
    {
        try
        {
            // The cache is cleared even when removal from storage throws, so memory and storage
            // can disagree after a failure.
            SecureStorage.Default.Remove(OvrCCredentials.StorageKey);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to clear OvrC credentials from secure storage");
        }

        lock (_lock)
        {
            _cachedCredentials = null;
            HasCredentials = false;
        }
    }

    /// <summary>
    /// Checks if credentials exist in secure storage.
    /// </summary>
    public async Task<bool> CheckHasCredentialsAsync()
    {
        // Goes through the cache, so this reflects the last saved or loaded credentials rather
        // than a fresh storage read.
        var credentials = await GetCredentialsAsync();
        return credentials?.IsValid == true;
    }
}
