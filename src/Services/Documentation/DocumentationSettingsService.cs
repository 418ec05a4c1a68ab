/*
 * Holds the integration's enabled flag, persisted through the settings repository, and manages
 * sheet profiles through the profile repository. The Google refresh token is kept apart in the
 * credential store, under one fixed key. LoadAsync reads the flag into memory. Changing IsEnabled
 * writes it back and raises SettingsChanged, and saving or deleting a profile raises the same
 * event.
 */
namespace Perceptron.Services.Documentation;

using Perceptron.Models.Documentation;
using Perceptron.Services.Credentials;
using Perceptron.Services.Data;
using Microsoft.Extensions.Logging;

/// <summary>
/// Service for managing documentation integration settings and profiles.
/// OAuth tokens are stored in ICredentialStore, never in the settings DB.
/// </summary>
public class DocumentationSettingsService : IDocumentationSettingsService
{
	/// <summary>
	/// One key is shared by the has-auth check and by the get, save and clear calls, so only one
	/// Google sign-in is stored at a time.
	/// </summary>
	private const string RefreshTokenKey = "GoogleSheets:RefreshToken";

	private readonly IDocumentationSettingsRepository _settingsRepository;
	private readonly ISheetProfileRepository _profileRepository;
	private readonly ICredentialStore _credentialStore;
	private readonly ILogger<DocumentationSettingsService> _logger;
	private bool _isEnabled;

	public DocumentationSettingsService(
		IDocumentationSettingsRepository settingsRepository,
		ISheetProfileRepository profileRepository,
		ICredentialStore credentialStore,
		ILogger<DocumentationSettingsService> logger)
	{
		_settingsRepository = settingsRepository;
		_profileRepository = profileRepository;
		_credentialStore = credentialStore;
		_logger = logger;
	}

	public bool IsEnabled
	{
		get => _isEnabled;
		set
		{
			if (_isEnabled != value)
			{
				_isEnabled = value;
				// The save is not awaited, so the setter returns at once and SettingsChanged fires
				// before the write finishes; SaveAsync catches and logs its own errors.
				_ = SaveAsync();
				SettingsChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public event EventHandler? SettingsChanged;

	// Profile management

	public async Task<List<SheetProfile>> GetAllProfilesAsync()
	{
		return await _profileRepository.GetAllAsync().ConfigureAwait(false);
	}

	public async Task<SheetProfile?> GetProfileByIdAsync(int id)
	{
		return await _profileRepository.GetByIdAsync(id).ConfigureAwait(false);
	}

	public async Task<SheetProfile?> GetPrimaryProfileAsync()
	{
		return await _profileRepository.GetPrimaryAsync().ConfigureAwait(false);
	}

	public async Task<SheetProfile> SaveProfileAsync(SheetProfile profile)
	{
		profile.ModifiedAt = DateTime.UtcNow;
		// Id 0 marks a profile not yet stored: it is inserted and takes the id the repository
		// returns. Any other id updates the existing row.
		if (profile.Id == 0)
		{
			profile.CreatedAt = DateTime.UtcNow;
			profile.Id = await _profileRepository.InsertAsync(profile).ConfigureAwait(false);
			_logger.LogInformation("Created sheet profile {Name} (ID {Id})", profile.Name, profile.Id);
		}
		else
		{
			await _profileRepository.UpdateAsync(profile).ConfigureAwait(false);
			_logger.LogInformation("Updated sheet profile {Name} (ID {Id})", profile.Name, profile.Id);
		}

		SettingsChanged?.Invoke(this, EventArgs.Empty);
		return profile;
	}

	public async Task DeleteProfileAsync(int id)
	{
		await _profileRepository.DeleteAsync(id).ConfigureAwait(false);
		_logger.LogInformation("Deleted sheet profile ID {Id}", id);
		SettingsChanged?.Invoke(this, EventArgs.Empty);
	}

	// OAuth refresh token - stored in credential store, not settings DB

	/// <summary>
	/// Checks if Google authentication has been completed.
	/// </summary>
	public async Task<bool> HasGoogleAuthAsync()
	{
		var token = await _credentialStore.GetAsync(RefreshTokenKey).ConfigureAwait(false);
		// A null or empty stored token both count as not signed in.
		return !string.IsNullOrEmpty(token);
	}

	/// <summary>
	/// Gets the stored Google OAuth refresh token from the credential store.
	/// </summary>
	public async Task<string?> GetGoogleRefreshTokenAsync()
	{
		return await _credentialStore.GetAsync(RefreshTokenKey).ConfigureAwait(false);
	}

	/// <summary>
	/// Saves the Google OAuth refresh token to the credential store.
	/// </summary>
	public async Task SaveGoogleRefreshTokenAsync(string refreshToken)
	{
		await _credentialStore.SetAsync(RefreshTokenKey, refreshToken).ConfigureAwait(false);
		_logger.LogInformation("Google refresh token saved");
	}

	/// <summary>
	/// Clears stored Google authentication.
	/// </summary>
	public async Task ClearGoogleAuthAsync()
	{
		await _credentialStore.DeleteAsync(RefreshTokenKey).ConfigureAwait(false);
		_logger.LogInformation("Google authentication cleared");
	}

	public async Task LoadAsync()
	{
		try
		{
			var isEnabled = await _settingsRepository.GetBoolAsync("IsEnabled", false).ConfigureAwait(false);
			// The field is assigned rather than the property, so loading neither triggers a save
			// nor raises SettingsChanged.
			_isEnabled = isEnabled;
			_logger.LogInformation("Documentation settings loaded: Enabled={Enabled}", _isEnabled);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to load documentation settings, using defaults");
			// On any failure the flag falls back to disabled instead of passing the error on.
			_isEnabled = false;
		}
	}

	public async Task SaveAsync()
	{
		try
		{
			// Errors are logged and swallowed, so callers cannot tell whether the write succeeded.
			await _settingsRepository.SetBoolAsync("IsEnabled", _isEnabled).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to save documentation settings");
		}
	}
}
