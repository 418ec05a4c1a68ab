using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Perceptron.Services.Data;

/// <summary>
/// Settings kept as Key/Value rows in one table (SnmpSettings, OvrCSettings, DocumentationSettings).
/// Booleans are written as "true"/"false", as the seeds write them; a null string deletes the key.
/// </summary>
public abstract class KeyValueSettingsRepository
{
    private readonly string _connectionString;
    private readonly string _table;
    private readonly ILogger _logger;

    protected KeyValueSettingsRepository(DatabaseInitializer dbInitializer, string table, ILogger logger)
    {
        _connectionString = dbInitializer.ConnectionString;
        _table = table;
        _logger = logger;
    }

    public async Task<string?> GetStringAsync(string key)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // A table name cannot be a SQL parameter, so it is interpolated; it comes only from
            // the subclass constructors.
            await using var command = new SqliteCommand($"SELECT Value FROM {_table} WHERE Key = @Key", connection);
            command.Parameters.AddWithValue("@Key", key);
            // A missing key gives null, and so does a stored value that is not text, because of
            // the "as string" cast.
            return await command.ExecuteScalarAsync().ConfigureAwait(false) as string;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read {Table} setting {Key}", _table, key);
            return null;
        }
    }

    public async Task<bool> GetBoolAsync(string key, bool defaultValue = false)
    {
        // bool.TryParse ignores case, so "True" works, but "1" or a missing key falls back to
        // defaultValue.
        return bool.TryParse(await GetStringAsync(key).ConfigureAwait(false), out var value) ? value : defaultValue;
    }

    public async Task<int> GetIntAsync(string key, int defaultValue = 0)
    {
        // Parsed with the invariant culture, so "1,000" or "12.5" fails and gives defaultValue.
        return int.TryParse(await GetStringAsync(key).ConfigureAwait(false), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;
    }

    public async Task SetStringAsync(string key, string? value)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // Deleting on null makes later reads return null, and with it the getters' defaults.
            var sql = value == null
                ? $"DELETE FROM {_table} WHERE Key = @Key"
                : $"INSERT INTO {_table} (Key, Value) VALUES (@Key, @Value) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
            await using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Key", key);
            // Bound for the DELETE too, which does not use it.
            command.Parameters.AddWithValue("@Value", (object?)value ?? DBNull.Value);
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write {Table} setting {Key}", _table, key);
            // Writes rethrow; reads log and return null or the default.
            throw;
        }
    }

    public Task SetBoolAsync(string key, bool value) => SetStringAsync(key, value ? "true" : "false");

    public Task SetIntAsync(string key, int value) => SetStringAsync(key, value.ToString(CultureInfo.InvariantCulture));
}

public class SnmpSettingsRepository(DatabaseInitializer dbInitializer, ILogger<SnmpSettingsRepository> logger)
    : KeyValueSettingsRepository(dbInitializer, "SnmpSettings", logger), ISnmpSettingsRepository;

public class OvrCSettingsRepository(DatabaseInitializer dbInitializer, ILogger<OvrCSettingsRepository> logger)
    : KeyValueSettingsRepository(dbInitializer, "OvrCSettings", logger), IOvrCSettingsRepository;

public class DocumentationSettingsRepository(DatabaseInitializer dbInitializer, ILogger<DocumentationSettingsRepository> logger)
    : KeyValueSettingsRepository(dbInitializer, "DocumentationSettings", logger), IDocumentationSettingsRepository;
