/*
 * Stores firewall connection settings through a repository and their username and password through
 * a credential store, keyed by the settings Id, and builds firewall clients from them. SaveAsync
 * inserts or updates by Id and, like DeleteAsync, raises SettingsChanged afterwards.
 * TestConnectionAsync builds a client only for the test, records the outcome on the settings and
 * persists it. CreateClient is also what the integration manager uses to open its lasting
 * connection.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Perceptron.Models.Firewall;
using Perceptron.Services.Credentials;
using Perceptron.Services.Data;
using Perceptron.Services.Firewall.SonicWall;

namespace Perceptron.Services.Firewall;

/// <summary>
/// Service for managing firewall settings and credentials
/// Composes existing ICredentialStore and IFirewallSettingsRepository
/// </summary>
public class FirewallSettingsService : IFirewallSettingsService
{
    /// <summary>
    /// Credential keys take the form Firewall:{id}:Username and Firewall:{id}:Password, so settings
    /// Id 3 uses Firewall:3:Username.
    /// </summary>
    private const string CredentialPrefix = "Firewall";
    
    private readonly IFirewallSettingsRepository _repository;
    private readonly ICredentialStore _credentialStore;
    private readonly ILogger<FirewallSettingsService> _logger;
    private readonly ILoggerFactory _loggerFactory;

    public FirewallSettingsService(
        IFirewallSettingsRepository repository,
        ICredentialStore credentialStore,
        ILogger<FirewallSettingsService> logger,
        ILoggerFactory loggerFactory)
    {
        _repository = repository;
        _credentialStore = credentialStore;
        _logger = logger;
        _loggerFactory = loggerFactory;
    }

    public event EventHandler? SettingsChanged;

    public async Task<List<FirewallSettings>> GetAllAsync()
    {
        return await _repository.GetAllAsync().ConfigureAwait(false);
    }

    public async Task<FirewallSettings?> GetByIdAsync(int id)
    {
        return await _repository.GetByIdAsync(id).ConfigureAwait(false);
    }

    public async Task<FirewallSettings?> GetPrimaryAsync()
    {
        return await _repository.GetPrimaryAsync().ConfigureAwait(false);
    }

    public async Task<FirewallSettings> SaveAsync(FirewallSettings settings)
    {
        // ModifiedAt is stamped on every save, CreatedAt only on insert below.
        settings.ModifiedAt = DateTime.UtcNow;

        // An Id of 0 marks unsaved settings; the insert returns the new Id, which is written back
        // so a later save of the same object updates instead of inserting again.
        if (settings.Id == 0)
        {
            settings.CreatedAt = DateTime.UtcNow;
            settings.Id = await _repository.InsertAsync(settings).ConfigureAwait(false);
            _logger.LogInformation("Created firewall settings {Name} (ID {Id})", settings.Name, settings.Id);
        }
        else
        {
            await _repository.UpdateAsync(settings).ConfigureAwait(false);
            _logger.LogInformation("Updated firewall settings {Name} (ID {Id})", settings.Name, settings.Id);
        }

        SettingsChanged?.Invoke(this, EventArgs.Empty);
        return settings;
    }

    public async Task DeleteAsync(int id)
    {
        // Also delete credentials
        await DeleteCredentialsAsync(id).ConfigureAwait(false);
        
        // If the credential or row deletion throws, SettingsChanged is not raised.
        await _repository.DeleteAsync(id).ConfigureAwait(false);
        
        _logger.LogInformation("Deleted firewall settings ID {Id}", id);
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<(string? Username, string? Password)> GetCredentialsAsync(int firewallId)
    {
        // Either value may come back null; the integration manager's ConnectAsync treats null or
        // empty as not configured.
        var username = await _credentialStore.GetAsync($"{CredentialPrefix}:{firewallId}:Username").ConfigureAwait(false);
        var password = await _credentialStore.GetAsync($"{CredentialPrefix}:{firewallId}:Password").ConfigureAwait(false);
        return (username, password);
    }

    public async Task SaveCredentialsAsync(int firewallId, string username, string password)
    {
        // The two writes are separate, so a failure on the password write leaves only the username
        // updated.
        await _credentialStore.SetAsync($"{CredentialPrefix}:{firewallId}:Username", username).ConfigureAwait(false);
        await _credentialStore.SetAsync($"{CredentialPrefix}:{firewallId}:Password", password).ConfigureAwait(false);
        _logger.LogInformation("Saved credentials for firewall ID {Id}", firewallId);
    }

    public async Task DeleteCredentialsAsync(int firewallId)
    {
        await _credentialStore.DeleteAsync($"{CredentialPrefix}:{firewallId}:Username").ConfigureAwait(false);
        await _credentialStore.DeleteAsync($"{CredentialPrefix}:{firewallId}:Password").ConfigureAwait(false);
        _logger.LogInformation("Deleted credentials for firewall ID {Id}", firewallId);
    }

    public async Task<(bool Success, string Message)> TestConnectionAsync(
        FirewallSettings settings,
        string username,
        string password)
    {
        IFirewallClient? client = null;
        try
        {
            client = CreateClient(settings, username, password);
            var result = await client.TestConnectionAsync(default).ConfigureAwait(false);
            
            if (result.Success)
            {
                settings.LastConnected = DateTime.UtcNow;
                settings.LastError = null;
            }
            else
            {
                settings.LastError = result.Message;
            }
            
            // Persisting through SaveAsync also bumps ModifiedAt and raises SettingsChanged, and
            // settings with Id 0 are inserted as a new row by this call.
            await SaveAsync(settings).ConfigureAwait(false);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connection test failed for {Name}", settings.Name);
            settings.LastError = ex.Message;
            await SaveAsync(settings).ConfigureAwait(false);
            return (false, ex.Message);
        }
        finally
        {
            // The client exists only for this test and is disposed whatever the outcome.
            client?.Dispose();
        }
    }

    public IFirewallClient CreateClient(FirewallSettings settings, string username, string password)
    {
        // Only SonicWall6x is mapped; any other type throws NotSupportedException, which
        // TestConnectionAsync and the integration manager's ConnectAsync both catch and report as
        // a failed connection.
        return settings.FirewallType switch
        {
            FirewallType.SonicWall6x => new SonicWall6xClient(
                settings.BaseUrl,
                username,
                password,
                settings.VerifySsl,
                settings.TimeoutSeconds,
                _loggerFactory.CreateLogger<SonicWall6xClient>()),
            
            _ => throw new NotSupportedException($"Firewall type {settings.FirewallType} is not yet supported")
        };
    }
}
