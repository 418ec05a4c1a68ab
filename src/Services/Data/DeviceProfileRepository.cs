/*
 * Stores and retrieves device profiles in a SQLite DeviceProfiles table, opening a new connection
 * for each call from a connection string taken once from the DatabaseInitializer. Every read sends
 * each row through ReadProfile, and insert and update share AddParameters, so both write the same
 * columns the same way. The read methods log failures and return an empty or partial list, null or
 * false, while insert, update and delete log and then rethrow. Detection rules are stored as one
 * JSON column, flags as 0/1 integers and timestamps as round-trip "o" strings that ReadProfile
 * parses back.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Perceptron.Models.IPAM;

namespace Perceptron.Services.Data;

/// <summary>
/// SQLite implementation of IDeviceProfileRepository.
/// </summary>
public class DeviceProfileRepository : IDeviceProfileRepository
{
    /// <summary>
    /// Copied once at construction, so each method builds its own SqliteConnection from it and no
    /// connection is shared between calls.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<DeviceProfileRepository> _logger;

    public DeviceProfileRepository(
        DatabaseInitializer dbInitializer,
        ILogger<DeviceProfileRepository> logger)
    {
        _connectionString = dbInitializer.ConnectionString;
        _logger = logger;
    }

    /// <summary>
    /// Returns profiles with the highest Priority first, and ties ordered by Name. On a failure it
    /// logs and returns whatever rows were read before the error, possibly none, so callers cannot
    /// tell an error from an empty table.
    /// </summary>
    public async Task<List<DeviceProfile>> GetAllAsync()
    {
        var results = new List<DeviceProfile>();
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(
                "SELECT * FROM DeviceProfiles ORDER BY Priority DESC, Name",
                connection);

            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                results.Add(ReadProfile(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get all device profiles");
        }
        return results;
    }

    /// <summary>
    /// Returns null both when no row has this Id and when the query fails. Only the first row is
    /// read.
    /// </summary>
    public async Task<DeviceProfile?> GetByIdAsync(int id)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(
                "SELECT * FROM DeviceProfiles WHERE Id = @Id",
                connection);
            command.Parameters.AddWithValue("@Id", id);

            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (await reader.ReadAsync().ConfigureAwait(false))
            {
                return ReadProfile(reader);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get device profile by ID {Id}", id);
        }
        return null;
    }

    /// <summary>
    /// Only the first matching row is returned, so if several rows share a name, this query does
    /// not fix which one comes back. On failure it logs and returns null, the same as a missing
    /// name.
    /// </summary>
    public async Task<DeviceProfile?> GetByNameAsync(string name)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(
                "SELECT * FROM DeviceProfiles WHERE Name = @Name",
                connection);
            command.Parameters.AddWithValue("@Name", name);

            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (await reader.ReadAsync().ConfigureAwait(false))
            {
                return ReadProfile(reader);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get device profile by name {Name}", name);
        }
        return null;
    }

    /// <summary>
    /// Only rows stored with IsEnabled = 1 are returned. Unlike GetAllAsync there is no second sort
    /// key, so the order of profiles with equal priority is whatever SQLite yields.
    /// </summary>
    public async Task<List<DeviceProfile>> GetActiveByPriorityAsync()
    {
        var results = new List<DeviceProfile>();
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(
                "SELECT * FROM DeviceProfiles WHERE IsEnabled = 1 ORDER BY Priority DESC",
                connection);

            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                results.Add(ReadProfile(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get active device profiles by priority");
        }
        return results;
    }

    /// <summary>
    /// The INSERT and SELECT last_insert_rowid() run as one command on the same connection, so
    /// ExecuteScalarAsync yields the new row's Id. The Id is returned, not written back into the
    /// profile. CreatedAt is taken from the profile as given, while AddParameters sets ModifiedAt
    /// to the current UTC time.
    /// </summary>
    public async Task<int> InsertAsync(DeviceProfile profile)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(
                @"INSERT INTO DeviceProfiles (
    Name, Description, Priority, RulesJson, IpRangeStart, IpRangeEnd,
    IpRangeStartOctet, IpRangeEndOctet,
    DescriptionTemplate, DefaultLeaseTime, Color, Icon,
    IsEnabled, IsBuiltIn, CreatedAt, ModifiedAt
) VALUES (
    @Name, @Description, @Priority, @RulesJson, @IpRangeStart, @IpRangeEnd,
    @IpRangeStartOctet, @IpRangeEndOctet,
    @DescriptionTemplate, @DefaultLeaseTime, @Color, @Icon,
    @IsEnabled, @IsBuiltIn, @CreatedAt, @ModifiedAt
);
SELECT last_insert_rowid();",
                connection);
            AddParameters(command, profile);

            var result = await command.ExecuteScalarAsync().ConfigureAwait(false);
            // last_insert_rowid() comes back as a 64-bit integer, and Convert.ToInt32 throws
            // OverflowException if it exceeds int.MaxValue.
            var id = Convert.ToInt32(result);
            _logger.LogInformation("Created device profile {Name} with ID {Id}", profile.Name, id);
            return id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to insert device profile {Name}", profile.Name);
            throw;
        }
    }

    /// <summary>
    /// Overwrites every column except CreatedAt for the row whose Id matches profile.Id. If no row
    /// matches, nothing changes and no error is raised, yet the success message is still logged.
    /// </summary>
    public async Task UpdateAsync(DeviceProfile profile)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(
                @"UPDATE DeviceProfiles SET
    Name = @Name,
    Description = @Description,
    Priority = @Priority,
    RulesJson = @RulesJson,
    IpRangeStart = @IpRangeStart,
    IpRangeEnd = @IpRangeEnd,
    IpRangeStartOctet = @IpRangeStartOctet,
    IpRangeEndOctet = @IpRangeEndOctet,
    DescriptionTemplate = @DescriptionTemplate,
    DefaultLeaseTime = @DefaultLeaseTime,
    Color = @Color,
    Icon = @Icon,
    IsEnabled = @IsEnabled,
    IsBuiltIn = @IsBuiltIn,
    ModifiedAt = @ModifiedAt
WHERE Id = @Id",
                connection);
            // Id is bound here rather than in AddParameters because AddParameters is shared with
            // InsertAsync, where SQLite generates the Id.
            command.Parameters.AddWithValue("@Id", profile.Id);
            AddParameters(command, profile);

            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            _logger.LogInformation("Updated device profile {Name} (ID {Id})", profile.Name, profile.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update device profile {Id}", profile.Id);
            throw;
        }
    }

    /// <summary>
    /// Because of the IsBuiltIn = 0 condition, built-in profiles are never removed. A missing Id
    /// and a built-in Id both affect zero rows and only produce a warning, not an exception.
    /// </summary>
    public async Task DeleteAsync(int id)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(
                "DELETE FROM DeviceProfiles WHERE Id = @Id AND IsBuiltIn = 0",
                connection);
            command.Parameters.AddWithValue("@Id", id);

            var rows = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            if (rows > 0)
            {
                _logger.LogInformation("Deleted device profile ID {Id}", id);
            }
            else
            {
                _logger.LogWarning("Could not delete device profile ID {Id} (may be built-in)", id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete device profile {Id}", id);
            throw;
        }
    }

    /// <summary>
    /// Counts rows with exactly this name. On a failure it logs and returns false, which reads the
    /// same as no such name.
    /// </summary>
    public async Task<bool> ExistsByNameAsync(string name)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(
                "SELECT COUNT(*) FROM DeviceProfiles WHERE Name = @Name",
                connection);
            command.Parameters.AddWithValue("@Name", name);

            var result = await command.ExecuteScalarAsync().ConfigureAwait(false);
            return Convert.ToInt32(result) > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check if device profile exists by name {Name}", name);
            return false;
        }
    }

    #region Helpers

    /// <summary>
    /// Binds the columns shared by insert and update, using the source-generated IpamJsonContext
    /// metadata to serialize the rules. An empty Rules list is stored as NULL rather than as an
    /// empty JSON array, and ReadProfile leaves Rules untouched when the column is NULL.
    /// </summary>
    private static void AddParameters(SqliteCommand command, DeviceProfile profile)
    {
        var rulesJson = profile.Rules.Count > 0
            ? JsonSerializer.Serialize(profile.Rules, IpamJsonContext.Default.ListDetectionRule)
            : null;

        command.Parameters.AddWithValue("@Name", profile.Name);
        command.Parameters.AddWithValue("@Description", (object?)profile.Description ?? DBNull.Value);
        command.Parameters.AddWithValue("@Priority", profile.Priority);
        command.Parameters.AddWithValue("@RulesJson", (object?)rulesJson ?? DBNull.Value);
        // A null IP range is stored as an empty string, not NULL, because ReadProfile calls
        // GetString on these columns without a null check.
        command.Parameters.AddWithValue("@IpRangeStart", profile.IpRangeStart ?? "");
        command.Parameters.AddWithValue("@IpRangeEnd", profile.IpRangeEnd ?? "");
        command.Parameters.AddWithValue("@IpRangeStartOctet", profile.IpRangeStartOctet);
        command.Parameters.AddWithValue("@IpRangeEndOctet", profile.IpRangeEndOctet);
        command.Parameters.AddWithValue("@DescriptionTemplate", profile.DescriptionTemplate);
        command.Parameters.AddWithValue("@DefaultLeaseTime", profile.DefaultLeaseTime);
        command.Parameters.AddWithValue("@Color", (object?)profile.Color ?? DBNull.Value);
        command.Parameters.AddWithValue("@Icon", (object?)profile.Icon ?? DBNull.Value);
        // Flags are written as 0 or 1, and ReadProfile treats only 1 as true.
        command.Parameters.AddWithValue("@IsEnabled", profile.IsEnabled ? 1 : 0);
        command.Parameters.AddWithValue("@IsBuiltIn", profile.IsBuiltIn ? 1 : 0);
        // The round-trip "o" format keeps full precision and the Kind marker, so DateTime.Parse in
        // ReadProfile can read the value back. A UTC value ending in Z is parsed into local time.
        command.Parameters.AddWithValue("@CreatedAt", profile.CreatedAt.ToString("o"));
        // ModifiedAt always records the time of this write and ignores profile.ModifiedAt.
        command.Parameters.AddWithValue("@ModifiedAt", DateTime.UtcNow.ToString("o"));
    }

    /// <summary>
    /// Maps the current row by column name through GetOrdinal, so the physical column order does
    /// not matter. The octet columns are read as Int32 and cast to byte, which in an unchecked
    /// context keeps only the low 8 bits, so 300 becomes 44.
    /// </summary>
    private static DeviceProfile ReadProfile(SqliteDataReader reader)
    {
        var profile = new DeviceProfile
        {
            Id = reader.GetInt32(reader.GetOrdinal("Id")),
            Name = reader.GetString(reader.GetOrdinal("Name")),
            Description = reader.IsDBNull(reader.GetOrdinal("Description"))
                ? null : reader.GetString(reader.GetOrdinal("Description")),
            Priority = reader.GetInt32(reader.GetOrdinal("Priority")),
            IpRangeStartOctet = (byte)reader.GetInt32(reader.GetOrdinal("IpRangeStartOctet")),
            IpRangeEndOctet = (byte)reader.GetInt32(reader.GetOrdinal("IpRangeEndOctet")),
            DescriptionTemplate = reader.GetString(reader.GetOrdinal("DescriptionTemplate")),
            DefaultLeaseTime = reader.GetInt32(reader.GetOrdinal("DefaultLeaseTime")),
            Color = reader.IsDBNull(reader.GetOrdinal("Color"))
                ? null : reader.GetString(reader.GetOrdinal("Color")),
            Icon = reader.IsDBNull(reader.GetOrdinal("Icon"))
                ? null : reader.GetString(reader.GetOrdinal("Icon")),
            IsEnabled = reader.GetInt32(reader.GetOrdinal("IsEnabled")) == 1,
            IsBuiltIn = reader.GetInt32(reader.GetOrdinal("IsBuiltIn")) == 1,
            CreatedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("CreatedAt"))),
            ModifiedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("ModifiedAt")))
        };

        // Read IP range from database columns
        profile.IpRangeStart = reader.GetString(reader.GetOrdinal("IpRangeStart"));
        profile.IpRangeEnd = reader.GetString(reader.GetOrdinal("IpRangeEnd"));

        // Parse full IP range to populate octet fields from actual values
        // This ensures we get the correct octets even if they weren't stored separately
        if (profile.IpRangeStartOctet == 0 && !string.IsNullOrEmpty(profile.IpRangeStart))
        {
            var parts = profile.IpRangeStart.Split('.');
            if (parts.Length == 4 && byte.TryParse(parts[3], out byte octet))
            {
                profile.IpRangeStartOctet = octet;
            }
        }
        if (profile.IpRangeEndOctet == 0 && !string.IsNullOrEmpty(profile.IpRangeEnd))
        {
            var parts = profile.IpRangeEnd.Split('.');
            if (parts.Length == 4 && byte.TryParse(parts[3], out byte octet))
            {
                profile.IpRangeEndOctet = octet;
            }
        }

        // A NULL column leaves Rules at the DeviceProfile default. A JSON literal null
        // deserializes to null and is replaced with an empty list. Malformed JSON throws here, and
        // the calling read method catches the exception, logs it and drops the row.
        var rulesOrd = reader.GetOrdinal("RulesJson");
        if (!reader.IsDBNull(rulesOrd))
        {
            var json = reader.GetString(rulesOrd);
            profile.Rules = JsonSerializer.Deserialize(json, IpamJsonContext.Default.ListDetectionRule)
                           ?? new List<DetectionRule>();
        }

        return profile;
    }

    #endregion
}
