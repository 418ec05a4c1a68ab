/*
 * Keeps one firewall client for the primary firewall settings and an in-memory copy of its DHCP
 * reservations, so other code can read and search them without calling the firewall. ConnectAsync
 * loads the primary settings and their stored credentials, builds a client through the settings
 * service, tests it and, on success, fills the cache through RefreshReservationsAsync. Disconnect
 * disposes the client and empties the cache. Scope queries and the reservation create, update and
 * delete methods call the client and then patch the cache in place, so each throws
 * InvalidOperationException unless a client exists. Each cache change raises ReservationsChanged
 * with a read-only view of the reservations.
 */
using Microsoft.Extensions.Logging;
using Perceptron.Models.Firewall;

namespace Perceptron.Services.Firewall;

/// <summary>
/// Manages the connection to the primary firewall and caches its DHCP reservations.
/// Enabled/disabled by the stored firewall settings.
/// </summary>
public class FirewallIntegrationManager : IFirewallIntegrationManager
{
    private readonly IFirewallSettingsService _settingsService;
    private readonly ILogger<FirewallIntegrationManager> _logger;
    /// <summary>
    /// Non-null from the moment ConnectAsync builds a client until Disconnect; IsConnected and
    /// every client-backed method test this field.
    /// </summary>
    private IFirewallClient? _client;
    /// <summary>
    /// Replaced wholesale by a refresh and changed in place by Disconnect and by the create, update
    /// and delete methods; guarded by _reservationsLock.
    /// </summary>
    private List<DhcpReservation> _cachedReservations = [];
    private readonly object _reservationsLock = new();

    public FirewallIntegrationManager(
        IFirewallSettingsService settingsService,
        ILogger<FirewallIntegrationManager> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// Set only by InitializeAsync from the primary settings; ConnectAsync rereads the settings
    /// itself and does not consult this flag.
    /// </summary>
    public bool IsEnabled { get; private set; }
    public bool IsConnected => _client != null;
    public IFirewallClient? CurrentClient => _client;

    public event EventHandler<ReservationsChangedEventArgs>? ReservationsChanged;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        var settings = await _settingsService.GetPrimaryAsync().ConfigureAwait(false);
        IsEnabled = settings?.IsEnabled ?? false;

        if (IsEnabled && settings != null)
        {
            _logger.LogInformation("Firewall integration enabled: {Name} ({Type})",
                settings.Name, settings.FirewallType);
        }
        else
        {
            _logger.LogDebug("Firewall integration not enabled");
        }
    }

    public async Task<(bool Success, string Message)> ConnectAsync(CancellationToken ct = default)
    {
        // Dropping any earlier client first means a failed attempt leaves the manager disconnected
        // with an empty cache, not holding the previous connection.
        Disconnect();

        var settings = await _settingsService.GetPrimaryAsync().ConfigureAwait(false);
        if (settings == null || !settings.IsEnabled)
            return (false, "No enabled firewall configuration found");

        var (username, password) = await _settingsService.GetCredentialsAsync(settings.Id).ConfigureAwait(false);
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return (false, "Firewall credentials not configured");

        try
        {
            // The client is stored before it is tested, so IsConnected is already true while
            // TestConnectionAsync runs; an unsupported firewall type throws here and is handled by
            // the catch below.
            _client = ((FirewallSettingsService)_settingsService).CreateClient(settings, username, password);
            var result = await _client.TestConnectionAsync(ct).ConfigureAwait(false);

            if (result.Success)
            {
                _logger.LogInformation("Connected to firewall: {Name}", settings.Name);
                // If this refresh throws, RefreshReservationsAsync logs and rethrows it, the catch
                // below disconnects, and the exception message is returned as the failure.
                await RefreshReservationsAsync(ct).ConfigureAwait(false);
            }
            else
            {
                Disconnect();
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to firewall");
            Disconnect();
            return (false, ex.Message);
        }
    }

    public void Disconnect()
    {
        _client?.Dispose();
        _client = null;
        lock (_reservationsLock)
        {
            _cachedReservations.Clear();
        }
        _logger.LogDebug("Disconnected from firewall");
    }

    public async Task RefreshReservationsAsync(CancellationToken ct = default)
    {
        if (_client == null)
            throw new InvalidOperationException("Not connected to firewall");

        try
        {
            var reservations = await _client.GetAllReservationsAsync(ct).ConfigureAwait(false);

            lock (_reservationsLock)
            {
                // The list returned by the client becomes the cache itself, so the same list later
                // receives the in-place adds and removals.
                _cachedReservations = reservations;
            }

            _logger.LogInformation("Refreshed {Count} DHCP reservations from firewall", reservations.Count);

            ReservationsChanged?.Invoke(this, new ReservationsChangedEventArgs
            {
                Reservations = reservations.AsReadOnly()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh reservations from firewall");
            throw;
        }
    }

    public IReadOnlyList<DhcpReservation> GetCachedReservations()
    {
        lock (_reservationsLock)
        {
            // AsReadOnly wraps rather than copies, so the view shows later in-place changes until
            // a refresh swaps in a new list.
            return _cachedReservations.AsReadOnly();
        }
    }

    public async Task<List<DhcpScope>> GetScopesAsync(CancellationToken ct = default)
    {
        if (_client == null)
            throw new InvalidOperationException("Not connected to firewall");

        return await _client.GetDhcpScopesAsync(ct).ConfigureAwait(false);
    }

    public DhcpReservation? FindReservationByMac(string macAddress)
    {
        // Only the input is normalized; the comparison is exact string equality, so cached entries
        // match only if they already use the uppercase colon-separated form.
        var normalizedMac = NormalizeMacAddress(macAddress);

        lock (_reservationsLock)
        {
            return _cachedReservations.FirstOrDefault(r => r.MacAddress == normalizedMac);
        }
    }

    public async Task<DhcpReservation> CreateReservationAsync(
        string scopeId,
        string macAddress,
        string ipAddress,
        string name,
        string? description = null,
        CancellationToken ct = default)
    {
        if (_client == null)
            throw new InvalidOperationException("Not connected to firewall");

        var reservation = new DhcpReservation
        {
            ScopeId = scopeId,
            MacAddress = macAddress,
            IpAddress = ipAddress,
            Name = name,
            Description = description,
            IsEnabled = true
        };

        var result = await _client.CreateReservationAsync(reservation, ct).ConfigureAwait(false);

        lock (_reservationsLock)
        {
            // The object returned by the client is cached, not the one built above, so later
            // Id-based update and delete lookups match against it.
            _cachedReservations.Add(result);
        }
        ReservationsChanged?.Invoke(this, new ReservationsChangedEventArgs
        {
            Reservations = _cachedReservations.AsReadOnly()
        });

        return result;
    }

    public async Task<DhcpReservation> UpdateReservationAsync(
        DhcpReservation reservation,
        CancellationToken ct = default)
    {
        if (_client == null)
            throw new InvalidOperationException("Not connected to firewall");

        var updated = await _client.UpdateReservationAsync(reservation, ct).ConfigureAwait(false);

        lock (_reservationsLock)
        {
            // When the Id is not in the cache, the cache stays as it was but ReservationsChanged
            // is still raised.
            var index = _cachedReservations.FindIndex(r => r.Id == updated.Id);
            if (index >= 0)
                _cachedReservations[index] = updated;
        }
        ReservationsChanged?.Invoke(this, new ReservationsChangedEventArgs
        {
            Reservations = _cachedReservations.AsReadOnly()
        });

        return updated;
    }

    public async Task DeleteReservationAsync(string scopeId, string reservationId, CancellationToken ct = default)
    {
        if (_client == null)
            throw new InvalidOperationException("Not connected to firewall");

        await _client.DeleteReservationAsync(scopeId, reservationId, ct).ConfigureAwait(false);

        lock (_reservationsLock)
        {
            // Removes by reservation Id alone; scopeId is passed only to the client.
            _cachedReservations.RemoveAll(r => r.Id == reservationId);
        }
        ReservationsChanged?.Invoke(this, new ReservationsChangedEventArgs
        {
            Reservations = _cachedReservations.AsReadOnly()
        });
    }

    private static string NormalizeMacAddress(string mac)
    {
        // For "aa-bb-cc-dd-ee-ff" or "aabb.ccdd.eeff", stripping gives "AABBCCDDEEFF", whose 12
        // characters are regrouped below as "AA:BB:CC:DD:EE:FF".
        var clean = mac.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
        if (clean.Length == 12)
        {
            return $"{clean[..2]}:{clean[2..4]}:{clean[4..6]}:{clean[6..8]}:{clean[8..10]}:{clean[10..12]}";
        }
        // Any other length is returned uppercased with its original separators kept.
        return mac.ToUpperInvariant();
    }
}

/// <summary>
/// Event args for reservation changes
/// </summary>
public class ReservationsChangedEventArgs : EventArgs
{
    public required IReadOnlyList<DhcpReservation> Reservations { get; init; }
}
