using Perceptron.Models.Documentation;

namespace Perceptron.Services.Documentation;

/// <summary>
/// Service for managing documentation/Google Sheets settings.
/// </summary>
public interface IDocumentationSettingsService
{
    /// <summary>
    /// Gets whether documentation/Google Sheets integration is enabled.
    /// </summary>
    bool IsEnabled { get; set; }

    /// <summary>
    /// Gets all configured sheet profiles.
    /// </summary>
    Task<List<SheetProfile>> GetAllProfilesAsync();

    /// <summary>
    /// Gets a sheet profile by ID.
    /// </summary>
    /// <param name="id">The profile ID.</param>
    Task<SheetProfile?> GetProfileByIdAsync(int id);

    /// <summary>
    /// Gets the primary (first) sheet profile.
    /// </summary>
    Task<SheetProfile?> GetPrimaryProfileAsync();

    /// <summary>
    /// Saves a sheet profile.
    /// </summary>
    Task<SheetProfile> SaveProfileAsync(SheetProfile profile);

    /// <summary>
    /// Deletes a sheet profile.
    /// </summary>
    Task DeleteProfileAsync(int id);

    /// <summary>
    /// Checks if Google OAuth is configured.
    /// </summary>
    Task<bool> HasGoogleAuthAsync();

    /// <summary>
    /// Gets the stored Google OAuth refresh token.
    /// </summary>
    Task<string?> GetGoogleRefreshTokenAsync();

    /// <summary>
    /// Stores the Google OAuth refresh token.
    /// </summary>
    Task SaveGoogleRefreshTokenAsync(string refreshToken);

    /// <summary>
    /// Clears Google OAuth credentials.
    /// </summary>
    Task ClearGoogleAuthAsync();

    /// <summary>
    /// Loads settings from persistent storage.
    /// </summary>
    Task LoadAsync();

    /// <summary>
    /// Raised when documentation settings are changed.
    /// </summary>
    event EventHandler? SettingsChanged;

    /// <summary>
    /// Saves settings to persistent storage.
    /// </summary>
    Task SaveAsync();
}
