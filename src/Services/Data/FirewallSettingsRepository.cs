/*
 * Keeps firewall connection settings in the FirewallSettings table. Every write goes through one
 * ExecuteAsync that binds every setting as a parameter, and every read goes through QueryAsync,
 * which maps rows back. Values are converted both ways: enum to integer, bool to 0 or 1, and
 * DateTime to round-trip "o" text parsed back with RoundtripKind. Reads return an empty list or
 * null on error, while writes log and rethrow.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Perceptron.Models.Firewall;

namespace Perceptron.Services.Data;

/// <summary>
/// Repository for firewall connection settings stored in SQLite.
/// </summary>
public class FirewallSettingsRepository : IFirewallSettingsRepository
{
    /// <summary>
    /// The SET list for updates. CreatedAt is left out, so an update never changes the creation
    /// time.
    /// </summary>
    private const string Columns = "Name = @Name, FirewallType = @FirewallType, BaseUrl = @BaseUrl, IsEnabled = @IsEnabled, VerifySsl = @VerifySsl, " +
        "TimeoutSeconds = @TimeoutSeconds, AutoSyncOnScan = @AutoSyncOnScan, LastConnected = @LastConnected, LastError = @LastError, ModifiedAt = @ModifiedAt";

    private readonly string _connectionString;
    private readonly ILogger<FirewallSettingsRepository> _logger;

    public FirewallSettingsRepository(DatabaseInitializer dbInitializer, ILogger<FirewallSettingsRepository> logger)
    {
        _connectionString = dbInitializer.ConnectionString;
        _logger = logger;
    }

    public Task<List<FirewallSettings>> GetAllAsync() => QueryAsync("SELECT * FROM FirewallSettings ORDER BY Id", null);

    /// <summary>
    /// A failed query yields an empty list, so this returns null for both "not found" and "error".
    /// </summary>
    public async Task<FirewallSettings?> GetByIdAsync(int id) =>
        (await QueryAsync("SELECT * FROM FirewallSettings WHERE Id = @Id", id).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// The first configuration, whether or not it is enabled: callers check IsEnabled themselves, and the
    /// settings screens must be able to load a disabled one.
    /// </summary>
    public async Task<FirewallSettings?> GetPrimaryAsync() =>
        (await QueryAsync("SELECT * FROM FirewallSettings ORDER BY Id LIMIT 1", null).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// last_insert_rowid runs on the same connection as the INSERT, so it returns the new row's Id.
    /// It is converted with the invariant culture.
    /// </summary>
    public async Task<int> InsertAsync(FirewallSettings settings)
    {
        var id = await ExecuteAsync(
            "INSERT INTO FirewallSettings (Name, FirewallType, BaseUrl, IsEnabled, VerifySsl, TimeoutSeconds, AutoSyncOnScan, LastConnected, LastError, CreatedAt, ModifiedAt) " +
            "VALUES (@Name, @FirewallType, @BaseUrl, @IsEnabled, @VerifySsl, @TimeoutSeconds, @AutoSyncOnScan, @LastConnected, @LastError, @CreatedAt, @ModifiedAt); SELECT last_insert_rowid();",
            settings).ConfigureAwait(false);
        return Convert.ToInt32(id, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Matches on settings.Id; an Id with no row updates nothing and reports nothing.
    /// </summary>
    public Task UpdateAsync(FirewallSettings settings) =>
        ExecuteAsync($"UPDATE FirewallSettings SET {Columns} WHERE Id = @Id", settings);

    public Task DeleteAsync(int id) =>
        ExecuteAsync("DELETE FROM FirewallSettings WHERE Id = @Id", new FirewallSettings { Id = id });

    private async Task<object?> ExecuteAsync(string sql, FirewallSettings settings)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(sql, connection);
            // Every parameter is bound for every statement, so each SQL string may use any subset
            // of them.
            command.Parameters.AddWithValue("@Id", settings.Id);
            command.Parameters.AddWithValue("@Name", settings.Name);
            command.Parameters.AddWithValue("@FirewallType", (int)settings.FirewallType);
            command.Parameters.AddWithValue("@BaseUrl", settings.BaseUrl);
            // Booleans are stored as 0 or 1 and read back as "equals 1", so any other stored
            // number reads as false.
            command.Parameters.AddWithValue("@IsEnabled", settings.IsEnabled ? 1 : 0);
            command.Parameters.AddWithValue("@VerifySsl", settings.VerifySsl ? 1 : 0);
            command.Parameters.AddWithValue("@TimeoutSeconds", settings.TimeoutSeconds);
            command.Parameters.AddWithValue("@AutoSyncOnScan", settings.AutoSyncOnScan ? 1 : 0);
            // Round-trip "o" text keeps the DateTimeKind, which the RoundtripKind parse in
            // QueryAsync restores.
            command.Parameters.AddWithValue("@LastConnected", (object?)settings.LastConnected?.ToString("o") ?? DBNull.Value);
            command.Parameters.AddWithValue("@LastError", (object?)settings.LastError ?? DBNull.Value);
            command.Parameters.AddWithValue("@CreatedAt", settings.CreatedAt.ToString("o"));
            command.Parameters.AddWithValue("@ModifiedAt", settings.ModifiedAt.ToString("o"));
            return await command.ExecuteScalarAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write firewall settings {Id}", settings.Id);
            throw;
        }
    }

    private async Task<List<FirewallSettings>> QueryAsync(string sql, int? id)
    {
        var results = new List<FirewallSettings>();

        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Id", (object?)id ?? DBNull.Value);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Read before the object initializer so the null check and the parse share one
                // lookup.
                var lastConnected = DeviceRepository.GetNullableString(reader, "LastConnected");
                results.Add(new FirewallSettings
                {
                    Id = reader.GetInt32(reader.GetOrdinal("Id")),
                    Name = reader.GetString(reader.GetOrdinal("Name")),
                    FirewallType = (FirewallType)reader.GetInt32(reader.GetOrdinal("FirewallType")),
                    BaseUrl = reader.GetString(reader.GetOrdinal("BaseUrl")),
                    IsEnabled = reader.GetInt32(reader.GetOrdinal("IsEnabled")) == 1,
                    VerifySsl = reader.GetInt32(reader.GetOrdinal("VerifySsl")) == 1,
                    TimeoutSeconds = reader.GetInt32(reader.GetOrdinal("TimeoutSeconds")),
                    AutoSyncOnScan = reader.GetInt32(reader.GetOrdinal("AutoSyncOnScan")) == 1,
                    LastConnected = lastConnected == null ? null : DateTime.Parse(lastConnected, null, DateTimeStyles.RoundtripKind),
                    LastError = DeviceRepository.GetNullableString(reader, "LastError"),
                    CreatedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("CreatedAt")), null, DateTimeStyles.RoundtripKind),
                    ModifiedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("ModifiedAt")), null, DateTimeStyles.RoundtripKind)
                });
            }
        }
        catch (Exception ex)
        {
            // A parse or read error ends the loop; the rows mapped so far are returned, and this
            // is only logged.
            _logger.LogError(ex, "Failed to read firewall settings");
        }

        return results;
    }
}
