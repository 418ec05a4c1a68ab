/*
 * Tracks whether the user is signed in to Google Sheets and keeps an in-memory cache of documented
 * devices read from the primary sheet profile. InitializeAsync loads settings and the stored
 * sign-in state. After that, the auth service's AuthenticationChanged event,
 * CompleteAuthenticationAsync and SignOutAsync keep IsAuthenticated current. Refresh, add and
 * update all require sign-in and a primary profile, and call the sheets provider before touching
 * the cache. Each then changes the cache under _devicesLock and raises DevicesChanged: a refresh
 * replaces the whole list, while add and update change it in place.
 */
namespace Perceptron.Services.Documentation;

using Perceptron.Models.Documentation;
using Perceptron.Services.Documentation.GoogleSheets;
using Microsoft.Extensions.Logging;

/// <summary>
/// Manages the documentation integration feature.
/// Coordinates settings, authentication, and data retrieval.
/// </summary>
public class DocumentationIntegrationManager : IDocumentationIntegrationManager
{
	private readonly IDocumentationSettingsService _settingsService;
	private readonly GoogleSheetsAuthService _authService;
	private readonly GoogleSheetsProvider _sheetsProvider;
	private readonly ILogger<DocumentationIntegrationManager> _logger;
	/// <summary>
	/// RefreshDevicesAsync replaces this list whole, while add and update change it in place; every
	/// read and write inside this class takes _devicesLock.
	/// </summary>
	private List<DocumentedDevice> _cachedDevices = [];
	private readonly object _devicesLock = new();

	public DocumentationIntegrationManager(
		IDocumentationSettingsService settingsService,
		GoogleSheetsAuthService authService,
		GoogleSheetsProvider sheetsProvider,
		ILogger<DocumentationIntegrationManager> logger)
	{
		_settingsService = settingsService;
		_authService = authService;
		_sheetsProvider = sheetsProvider;
		_logger = logger;
		// Sign-in and sign-out from the settings panel go straight to the auth service.
		_authService.AuthenticationChanged += (_, signedIn) => IsAuthenticated = signedIn;
	}

	public bool IsEnabled => _settingsService.IsEnabled;

	public bool IsAuthenticated { get; private set; }

	/// <summary>
	/// Callers get null rather than a provider while not signed in.
	/// </summary>
	public IDocumentationProvider? CurrentProvider => IsAuthenticated ? _sheetsProvider : null;

	public event EventHandler<DocumentedDevicesChangedEventArgs>? DevicesChanged;

	public async Task InitializeAsync(CancellationToken ct = default)
	{
		// Settings must be loaded before IsEnabled is read for the log line below.
		await _settingsService.LoadAsync().ConfigureAwait(false);
		var hasAuth = await _authService.IsAuthenticatedAsync().ConfigureAwait(false);
		IsAuthenticated = hasAuth;

		_logger.LogInformation("Documentation integration: Enabled={Enabled}, Authenticated={Auth}", IsEnabled, IsAuthenticated);
	}

	public async Task<string> StartAuthenticationAsync(CancellationToken ct = default)
	{
		return await _authService.GetAuthorizationUrlAsync().ConfigureAwait(false);
	}

	public async Task<bool> CompleteAuthenticationAsync(string authorizationCode, CancellationToken ct = default)
	{
		var success = await _authService.ExchangeCodeAsync(authorizationCode).ConfigureAwait(false);
		IsAuthenticated = success;
		return success;
	}

	public async Task SignOutAsync()
	{
		await _authService.SignOutAsync().ConfigureAwait(false);
		IsAuthenticated = false;
		// Clear empties the same list instance, so read-only views handed out earlier by
		// GetCachedDevices also become empty.
		lock (_devicesLock)
		{
			_cachedDevices.Clear();
		}
	}

	public async Task RefreshDevicesAsync(CancellationToken ct = default)
	{
		if (!IsAuthenticated)
		{
			throw new InvalidOperationException("Not authenticated with Google Sheets");
		}

		// A missing profile makes a refresh a logged no-op, whereas add and update throw in the
		// same case.
		var profile = await _settingsService.GetPrimaryProfileAsync().ConfigureAwait(false);
		if (profile == null)
		{
			_logger.LogWarning("No sheet profile configured");
			return;
		}

		try
		{
			var devices = await _sheetsProvider.GetDevicesAsync(profile, ct).ConfigureAwait(false);
			lock (_devicesLock)
			{
				// The reference is swapped rather than filled, so views returned before this
				// refresh keep showing the previous list.
				_cachedDevices = devices;
			}

			// LastSynced is stamped and persisted only after the fetch returned; a throwing fetch
			// leaves both cache and timestamp unchanged.
			profile.LastSynced = DateTime.UtcNow;
			await _settingsService.SaveProfileAsync(profile).ConfigureAwait(false);

			_logger.LogInformation("Refreshed {Count} documented devices", devices.Count);
			DevicesChanged?.Invoke(this, new DocumentedDevicesChangedEventArgs { Devices = devices.AsReadOnly() });
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to refresh documented devices");
			// Rethrows after logging so callers still see the failure.
			throw;
		}
	}

	public IReadOnlyList<DocumentedDevice> GetCachedDevices()
	{
		lock (_devicesLock)
		{
			// The wrapper is a live view of the current list, not a snapshot, so later adds and
			// in-place updates show through it.
			return _cachedDevices.AsReadOnly();
		}
	}

	public DocumentedDevice? FindDeviceByMac(string macAddress)
	{
		// Both sides are normalized, so "aa-bb-cc-dd-ee-ff" and "AABB.CCDD.EEFF" both match
		// "AA:BB:CC:DD:EE:FF".
		var normalizedMac = NormalizeMacAddress(macAddress);
		lock (_devicesLock)
		{
			return _cachedDevices.FirstOrDefault(d => NormalizeMacAddress(d.MacAddress) == normalizedMac);
		}
	}

	public async Task AddDeviceAsync(DocumentedDevice device, CancellationToken ct = default)
	{
		if (!IsAuthenticated)
		{
			throw new InvalidOperationException("Not authenticated with Google Sheets");
		}

		var profile = await _settingsService.GetPrimaryProfileAsync().ConfigureAwait(false);
		if (profile == null)
		{
			throw new InvalidOperationException("No sheet profile configured");
		}

		// The sheet is written first, so the cache gains the device only if the provider call does
		// not throw.
		await _sheetsProvider.AddDeviceAsync(profile, device, ct).ConfigureAwait(false);
		lock (_devicesLock)
		{
			_cachedDevices.Add(device);
		}
		DevicesChanged?.Invoke(this, new DocumentedDevicesChangedEventArgs { Devices = _cachedDevices.AsReadOnly() });
	}

	public async Task UpdateDeviceAsync(DocumentedDevice device, CancellationToken ct = default)
	{
		if (!IsAuthenticated)
		{
			throw new InvalidOperationException("Not authenticated with Google Sheets");
		}

		var profile = await _settingsService.GetPrimaryProfileAsync().ConfigureAwait(false);
		if (profile == null)
		{
			throw new InvalidOperationException("No sheet profile configured");
		}

		await _sheetsProvider.UpdateDeviceAsync(profile, device, ct).ConfigureAwait(false);
		lock (_devicesLock)
		{
			// Devices are matched by sheet row number; if no cached entry has that row, the sheet
			// is still updated but the cache stays as it was.
			var index = _cachedDevices.FindIndex(d => d.RowNumber == device.RowNumber);
			if (index >= 0) _cachedDevices[index] = device;
		}
		DevicesChanged?.Invoke(this, new DocumentedDevicesChangedEventArgs { Devices = _cachedDevices.AsReadOnly() });
	}

	private static string NormalizeMacAddress(string mac)
	{
		// Colon, dash and dot separators are stripped. A 12-character result is regrouped into
		// colon pairs, for example "001a.2b3c.4d5e" becomes "00:1A:2B:3C:4D:5E". Any other length
		// is returned uppercased with its original separators.
		var clean = mac.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
		if (clean.Length == 12)
		{
			return string.Join(":", [clean[..2], clean[2..4], clean[4..6], clean[6..8], clean[8..10], clean[10..12]]);
		}
		return mac.ToUpperInvariant();
	}
}
