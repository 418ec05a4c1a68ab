namespace Perceptron.Services.OvrC;

/// <summary>
/// Service for managing OvrC integration settings.
/// </summary>
public interface IOvrCSettingsService
{
    /// <summary>
    /// Gets or sets whether OvrC integration is enabled.
    /// </summary>
    bool IsEnabled { get; set; }

    /// <summary>
    /// Gets or sets the OvrC environment URL.
    /// </summary>
    string BaseUrl { get; set; }

    /// <summary>
    /// Gets or sets whether to auto-sync devices on startup.
    /// </summary>
    bool SyncOnStartup { get; set; }

    /// <summary>
    /// Gets or sets the auto-refresh interval in minutes (0 = disabled).
    /// </summary>
    int AutoRefreshIntervalMinutes { get; set; }

    /// <summary>
    /// Gets or sets the cached location ID for the last search origin.
    /// Used to automatically re-query the same location on refresh.
    /// Null means the search origin needs to be rediscovered.
    /// </summary>
    string? CachedLocationId { get; set; }

    /// <summary>
    /// Gets the stored username from encrypted storage.
    /// Returns null if not authenticated.
    /// </summary>
    Task<string?> GetUsernameAsync();

    /// <summary>
    /// Gets the stored password from encrypted storage.
    /// Returns null if not authenticated.
    /// </summary>
    Task<string?> GetPasswordAsync();

    /// <summary>
    /// Stores credentials in encrypted storage.
    /// </summary>
    Task SaveCredentialsAsync(string username, string password);

    /// <summary>
    /// Clears stored credentials.
    /// </summary>
    Task DeleteCredentialsAsync();

    /// <summary>
    /// Checks if credentials are stored.
    /// </summary>
    Task<bool> HasCredentialsAsync();

    /// <summary>
    /// Loads settings from persistent storage.
    /// </summary>
    Task LoadAsync();

    /// <summary>
    /// Saves settings to persistent storage.
    /// </summary>
    Task SaveAsync();
}
