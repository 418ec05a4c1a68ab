namespace Perceptron.Services.Data;

/// <summary>
/// Repository interface for documentation (Google Sheets) settings persistence.
/// </summary>
public interface IDocumentationSettingsRepository
{
    /// <summary>
    /// Gets a string setting value.
    /// </summary>
    /// <param name="key">Setting key.</param>
    /// <returns>The setting value, or null if not found.</returns>
    Task<string?> GetStringAsync(string key);

    /// <summary>
    /// Gets a boolean setting value.
    /// </summary>
    /// <param name="key">Setting key.</param>
    /// <param name="defaultValue">Default value if not found.</param>
    /// <returns>The setting value, or default if not found.</returns>
    Task<bool> GetBoolAsync(string key, bool defaultValue = false);

    /// <summary>
    /// Gets an integer setting value.
    /// </summary>
    /// <param name="key">Setting key.</param>
    /// <param name="defaultValue">Default value if not found.</param>
    /// <returns>The setting value, or default if not found.</returns>
    Task<int> GetIntAsync(string key, int defaultValue = 0);

    /// <summary>
    /// Sets a string setting value.
    /// </summary>
    /// <param name="key">Setting key.</param>
    /// <param name="value">Value to set.</param>
    Task SetStringAsync(string key, string? value);

    /// <summary>
    /// Sets a boolean setting value.
    /// </summary>
    /// <param name="key">Setting key.</param>
    /// <param name="value">Value to set.</param>
    Task SetBoolAsync(string key, bool value);

    /// <summary>
    /// Sets an integer setting value.
    /// </summary>
    /// <param name="key">Setting key.</param>
    /// <param name="value">Value to set.</param>
    Task SetIntAsync(string key, int value);
}
