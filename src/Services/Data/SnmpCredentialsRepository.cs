using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Data;

/// <summary>
/// Repository for SNMP credential profiles stored in SQLite (enums stored as their int values).
/// </summary>
public class SnmpCredentialsRepository : ISnmpCredentialsRepository
{
    private readonly string _connectionString;
    private readonly ILogger<SnmpCredentialsRepository> _logger;

    public SnmpCredentialsRepository(DatabaseInitializer dbInitializer, ILogger<SnmpCredentialsRepository> logger)
    {
        _connectionString = dbInitializer.ConnectionString;
        _logger = logger;
    }

    public async Task<List<SnmpCredentials>> GetAllAsync() =>
        await QueryAsync("SELECT * FROM SnmpCredentials ORDER BY ProfileName", null).ConfigureAwait(false);

    public async Task<SnmpCredentials?> GetDefaultAsync() =>
        (await QueryAsync("SELECT * FROM SnmpCredentials ORDER BY IsDefault DESC, Id LIMIT 1", null).ConfigureAwait(false)).FirstOrDefault();

    public async Task<SnmpCredentials?> GetByIdAsync(int id) =>
        (await QueryAsync("SELECT * FROM SnmpCredentials WHERE Id = @Id", id).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Id 0 inserts (or updates the profile of the same name, since ProfileName is unique); any other Id
    /// updates that row. A default profile clears the flag on all the others.
    /// </summary>
    public async Task UpsertAsync(SnmpCredentials credentials)
    {
        var sql = credentials.Id == 0
            ? @"INSERT INTO SnmpCredentials (ProfileName, Version, CommunityString, Username, AuthProtocol, AuthPassword, PrivProtocol, PrivPassword, IsDefault)
VALUES (@ProfileName, @Version, @CommunityString, @Username, @AuthProtocol, @AuthPassword, @PrivProtocol, @PrivPassword, @IsDefault)
ON CONFLICT(ProfileName) DO UPDATE SET Version = excluded.Version, CommunityString = excluded.CommunityString, Username = excluded.Username,
    AuthProtocol = excluded.AuthProtocol, AuthPassword = excluded.AuthPassword, PrivProtocol = excluded.PrivProtocol,
    PrivPassword = excluded.PrivPassword, IsDefault = excluded.IsDefault
RETURNING Id"
            : @"UPDATE SnmpCredentials SET ProfileName = @ProfileName, Version = @Version, CommunityString = @CommunityString, Username = @Username,
    AuthProtocol = @AuthProtocol, AuthPassword = @AuthPassword, PrivProtocol = @PrivProtocol, PrivPassword = @PrivPassword, IsDefault = @IsDefault
WHERE Id = @Id RETURNING Id";

        await ExecuteAsync(async (connection, transaction) =>
        {
            await using var command = new SqliteCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("@Id", credentials.Id);
            command.Parameters.AddWithValue("@ProfileName", credentials.ProfileName);
            command.Parameters.AddWithValue("@Version", (int)credentials.Version);
            command.Parameters.AddWithValue("@CommunityString", credentials.CommunityString);
            command.Parameters.AddWithValue("@Username", (object?)credentials.Username ?? DBNull.Value);
            command.Parameters.AddWithValue("@AuthProtocol", credentials.AuthProtocol.HasValue ? (int)credentials.AuthProtocol.Value : DBNull.Value);
            command.Parameters.AddWithValue("@AuthPassword", (object?)credentials.AuthPassword ?? DBNull.Value);
            command.Parameters.AddWithValue("@PrivProtocol", credentials.PrivProtocol.HasValue ? (int)credentials.PrivProtocol.Value : DBNull.Value);
            command.Parameters.AddWithValue("@PrivPassword", (object?)credentials.PrivPassword ?? DBNull.Value);
            command.Parameters.AddWithValue("@IsDefault", credentials.IsDefault ? 1 : 0);
            var id = await command.ExecuteScalarAsync().ConfigureAwait(false);

            if (credentials.IsDefault && id != null)
            {
                await SetDefaultAsync(connection, transaction, Convert.ToInt32(id)).ConfigureAwait(false);
            }
        }, $"save SNMP credentials {credentials.ProfileName}").ConfigureAwait(false);
    }

    public Task SetDefaultAsync(int id) =>
        ExecuteAsync((connection, transaction) => SetDefaultAsync(connection, transaction, id), $"set default SNMP credentials {id}");

    public Task DeleteAsync(int id) =>
        ExecuteAsync(async (connection, transaction) =>
        {
            await using var command = new SqliteCommand("DELETE FROM SnmpCredentials WHERE Id = @Id", connection, transaction);
            command.Parameters.AddWithValue("@Id", id);
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }, $"delete SNMP credentials {id}");

    private static async Task SetDefaultAsync(SqliteConnection connection, SqliteTransaction transaction, int id)
    {
        await using var command = new SqliteCommand("UPDATE SnmpCredentials SET IsDefault = (Id = @Id)", connection, transaction);
        command.Parameters.AddWithValue("@Id", id);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private async Task ExecuteAsync(Func<SqliteConnection, SqliteTransaction, Task> work, string what)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            await work(connection, transaction).ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to {What}", what);
            throw;
        }
    }

    private async Task<List<SnmpCredentials>> QueryAsync(string sql, int? id)
    {
        var results = new List<SnmpCredentials>();

        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Id", (object?)id ?? DBNull.Value);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var auth = reader.GetOrdinal("AuthProtocol");
                var priv = reader.GetOrdinal("PrivProtocol");
                results.Add(new SnmpCredentials(
                    reader.GetInt32(reader.GetOrdinal("Id")),
                    reader.GetString(reader.GetOrdinal("ProfileName")),
                    (SnmpVersion)reader.GetInt32(reader.GetOrdinal("Version")),
                    DeviceRepository.GetNullableString(reader, "CommunityString") ?? "public",
                    DeviceRepository.GetNullableString(reader, "Username"),
                    reader.IsDBNull(auth) ? null : (AuthProtocol)reader.GetInt32(auth),
                    DeviceRepository.GetNullableString(reader, "AuthPassword"),
                    reader.IsDBNull(priv) ? null : (PrivProtocol)reader.GetInt32(priv),
                    DeviceRepository.GetNullableString(reader, "PrivPassword"),
                    reader.GetInt32(reader.GetOrdinal("IsDefault")) == 1));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read SNMP credentials");
        }

        return results;
    }
}
