namespace Perceptron.Services.Credentials;

/// <summary>
/// Service for securely storing and retrieving credentials using OS-level credential storage.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// Retrieves a credential value by key.
    /// </summary>
    /// <param name="key">The credential key/identifier.</param>
    /// <returns>The credential value, or null if not found.</returns>
    Task<string?> GetAsync(string key);

    /// <summary>
    /// Stores a credential value with the given key.
    /// </summary>
    /// <param name="key">The credential key/identifier.</param>
    /// <param name="value">The credential value to store.</param>
    Task SetAsync(string key, string value);

    /// <summary>
    /// Deletes a credential by key.
    /// </summary>
    /// <param name="key">The credential key/identifier.</param>
    Task DeleteAsync(string key);

    /// <summary>
    /// Checks if a credential exists for the given key.
    /// </summary>
    /// <param name="key">The credential key/identifier.</param>
    /// <returns>True if the credential exists, false otherwise.</returns>
    Task<bool> ExistsAsync(string key);
}
