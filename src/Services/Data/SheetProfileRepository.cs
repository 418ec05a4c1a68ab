/*
 * Stores and loads sheet profiles in a SQLite table, opening a new connection in each method from
 * a connection string read once from the database initializer. Every read turns rows into profiles
 * through ReadProfile, which falls back to defaults for columns a database may lack, and every
 * insert or update fills its parameters through AddParameters. The lookup methods log failures and
 * return an empty list or null, while the clear, insert, update and delete methods log and then
 * rethrow. Only the connection string and logger are kept between calls, so the methods share no
 * open connection or transaction.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Perceptron.Models.Documentation;

namespace Perceptron.Services.Data;

/// <summary>
/// Repository implementation for sheet profiles stored in SQLite
/// </summary>
public class SheetProfileRepository : ISheetProfileRepository
{
    /// <summary>
    /// Read once in the constructor; each method builds and disposes its own SqliteConnection from
    /// it, so no connection stays open between calls.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<SheetProfileRepository> _logger;

    public SheetProfileRepository(DatabaseInitializer dbInitializer, ILogger<SheetProfileRepository> logger)
    {
        _connectionString = dbInitializer.ConnectionString;
        _logger = logger;
    }

    /// <summary>
    /// Returns all profiles sorted by Name. On an exception it logs and returns the list as filled
    /// so far, so a row that fails to parse can leave a partial list rather than an error.
    /// </summary>
    public async Task<List<SheetProfile>> GetAllAsync()
    {
        var results = new List<SheetProfile>();

        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // SELECT * works because ReadProfile finds each column by name through GetOrdinal, so
            // column order in the table does not matter.
            const string sql = "SELECT * FROM SheetProfiles ORDER BY Name";
            await using var command = new SqliteCommand(sql, connection);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                results.Add(ReadProfile(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get all sheet profiles");
        }

        return results;
    }

    /// <summary>
    /// Returns null both when no row has this Id and when the query throws, so callers cannot tell
    /// a missing profile from a failed read.
    /// </summary>
    public async Task<SheetProfile?> GetByIdAsync(int id)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            const string sql = "SELECT * FROM SheetProfiles WHERE Id = @Id";
            await using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Id", id);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

            if (await reader.ReadAsync().ConfigureAwait(false))
            {
                return ReadProfile(reader);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get sheet profile by ID {Id}", id);
        }

        return null;
    }

    /// <summary>
    /// The primary profile is the enabled row with the lowest Id. For example, with Id 1 disabled
    /// and Ids 3 and 7 enabled, the result is profile 3. If no row is enabled, the result is null.
    /// </summary>
    public async Task<SheetProfile?> GetPrimaryAsync()
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // Get first enabled profile ordered by ID (oldest first)
            const string sql = "SELECT * FROM SheetProfiles WHERE IsEnabled = 1 ORDER BY Id LIMIT 1";
            await using var command = new SqliteCommand(sql, connection);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

            if (await reader.ReadAsync().ConfigureAwait(false))
            {
                return ReadProfile(reader);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get primary sheet profile");
        }

        return null;
    }

    /// <summary>
    /// Matches SubnetCidr as exact text and leaves out disabled profiles, so the same subnet
    /// written another way will not match. No match and a failed query both give an empty list.
    /// </summary>
    public async Task<List<SheetProfile>> GetBySubnetAsync(string subnetCidr)
    {
        var results = new List<SheetProfile>();

        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            const string sql = "SELECT * FROM SheetProfiles WHERE SubnetCidr = @SubnetCidr AND IsEnabled = 1 ORDER BY Name";
            await using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@SubnetCidr", subnetCidr);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                results.Add(ReadProfile(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get sheet profiles for subnet {Subnet}", subnetCidr);
        }

        return results;
    }

    public async Task<SheetProfile?> GetDefaultTemplateAsync()
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // There is no ORDER BY, so if more than one row carries the flag, the query does not
            // fix which one comes back.
            const string sql = "SELECT * FROM SheetProfiles WHERE IsDefaultTemplate = 1 LIMIT 1";
            await using var command = new SqliteCommand(sql, connection);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

            if (await reader.ReadAsync().ConfigureAwait(false))
            {
                return ReadProfile(reader);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get default template profile");
        }

        return null;
    }

    /// <summary>
    /// Resets the flag on every flagged row. Unlike the lookups, it rethrows after logging, so
    /// callers see the failure.
    /// </summary>
    public async Task ClearDefaultTemplateAsync()
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            const string sql = "UPDATE SheetProfiles SET IsDefaultTemplate = 0 WHERE IsDefaultTemplate = 1";
            await using var command = new SqliteCommand(sql, connection);
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);

            _logger.LogDebug("Cleared default template flag from all profiles");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear default template");
            throw;
        }
    }

    /// <summary>
    /// Inserts a new row and returns the Id that SQLite assigned. The profile's own Id is not sent
    /// and is not updated on the object, so callers must use the returned value.
    /// </summary>
    public async Task<int> InsertAsync(SheetProfile profile)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // The column list leaves out Id so SQLite assigns it. Every named parameter here must
            // be added by AddParameters, or the command fails when it runs.
            const string sql = @"INSERT INTO SheetProfiles (
    Name, SubnetCidr, SheetDisplayName, SpreadsheetId, TabName, NameColumn, MacAddressColumn,
    IpAddressColumn, DeviceTypeColumn, LocationColumn, NotesColumn,
    LastSeenColumn, VendorColumn, ModelColumn, HeaderRow, StartRow, SkipBlankRows,
    IsEnabled, IsDefaultTemplate, LastSynced, CreatedAt, ModifiedAt
) VALUES (
    @Name, @SubnetCidr, @SheetDisplayName, @SpreadsheetId, @TabName, @NameColumn, @MacAddressColumn,
    @IpAddressColumn, @DeviceTypeColumn, @LocationColumn, @NotesColumn,
    @LastSeenColumn, @VendorColumn, @ModelColumn, @HeaderRow, @StartRow, @SkipBlankRows,
    @IsEnabled, @IsDefaultTemplate, @LastSynced, @CreatedAt, @ModifiedAt
);
SELECT last_insert_rowid();";

            await using var command = new SqliteCommand(sql, connection);
            AddParameters(command, profile);

            // The INSERT returns no rows, so the scalar comes from the SELECT in the same batch on
            // the same connection. It is a 64-bit rowid that is narrowed to int.
            var id = Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false));
            _logger.LogInformation("Created sheet profile {Name} with ID {Id}", profile.Name, id);
            return id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to insert sheet profile {Name}", profile.Name);
            throw;
        }
    }

    /// <summary>
    /// Overwrites every stored column except Id and CreatedAt, and stamps ModifiedAt with the
    /// current UTC time. If no row has the Id, nothing changes and no error is raised, because the
    /// affected-row count is not checked.
    /// </summary>
    public async Task UpdateAsync(SheetProfile profile)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            const string sql = @"UPDATE SheetProfiles SET
    Name = @Name,
    SubnetCidr = @SubnetCidr,
    SheetDisplayName = @SheetDisplayName,
    SpreadsheetId = @SpreadsheetId,
    TabName = @TabName,
    NameColumn = @NameColumn,
    MacAddressColumn = @MacAddressColumn,
    IpAddressColumn = @IpAddressColumn,
    DeviceTypeColumn = @DeviceTypeColumn,
    LocationColumn = @LocationColumn,
    NotesColumn = @NotesColumn,
    LastSeenColumn = @LastSeenColumn,
    VendorColumn = @VendorColumn,
    ModelColumn = @ModelColumn,
    HeaderRow = @HeaderRow,
    StartRow = @StartRow,
    SkipBlankRows = @SkipBlankRows,
    IsEnabled = @IsEnabled,
    IsDefaultTemplate = @IsDefaultTemplate,
    LastSynced = @LastSynced,
    ModifiedAt = @ModifiedAt
WHERE Id = @Id";

            await using var command = new SqliteCommand(sql, connection);
            // @Id is added here because AddParameters fills only the shared data columns.
            command.Parameters.AddWithValue("@Id", profile.Id);
            AddParameters(command, profile);

            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            _logger.LogInformation("Updated sheet profile {Name} (ID {Id})", profile.Name, profile.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update sheet profile {Id}", profile.Id);
            throw;
        }
    }

    /// <summary>
    /// Deleting an Id that does not exist changes nothing and still logs the deletion; any
    /// exception is rethrown after logging.
    /// </summary>
    public async Task DeleteAsync(int id)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            const string sql = "DELETE FROM SheetProfiles WHERE Id = @Id";
            await using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Id", id);

            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            _logger.LogInformation("Deleted sheet profile ID {Id}", id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete sheet profile {Id}", id);
            throw;
        }
    }

    #region Helper Methods

    /// <summary>
    /// Booleans are written as 1 or 0 to match the == 1 checks in ReadProfile. Timestamps are
    /// written as round-trip "o" strings, and ModifiedAt always gets the current UTC time, whatever
    /// profile.ModifiedAt holds.
    /// </summary>
    private static void AddParameters(SqliteCommand command, SheetProfile profile)
    {
        command.Parameters.AddWithValue("@Name", profile.Name);
        command.Parameters.AddWithValue("@SubnetCidr", profile.SubnetCidr);
        command.Parameters.AddWithValue("@SheetDisplayName", profile.SheetDisplayName);
        command.Parameters.AddWithValue("@SpreadsheetId", profile.SpreadsheetId);
        command.Parameters.AddWithValue("@TabName", profile.TabName);
        command.Parameters.AddWithValue("@NameColumn", profile.NameColumn);
        command.Parameters.AddWithValue("@MacAddressColumn", profile.MacAddressColumn);
        command.Parameters.AddWithValue("@IpAddressColumn", profile.IpAddressColumn);
        command.Parameters.AddWithValue("@DeviceTypeColumn", profile.DeviceTypeColumn);
        command.Parameters.AddWithValue("@LocationColumn", profile.LocationColumn);
        command.Parameters.AddWithValue("@NotesColumn", profile.NotesColumn);
        command.Parameters.AddWithValue("@LastSeenColumn", profile.LastSeenColumn);
        command.Parameters.AddWithValue("@VendorColumn", profile.VendorColumn);
        command.Parameters.AddWithValue("@ModelColumn", profile.ModelColumn);
        command.Parameters.AddWithValue("@HeaderRow", profile.HeaderRow);
        command.Parameters.AddWithValue("@StartRow", profile.StartRow);
        command.Parameters.AddWithValue("@SkipBlankRows", profile.SkipBlankRows ? 1 : 0);
        command.Parameters.AddWithValue("@IsEnabled", profile.IsEnabled ? 1 : 0);
        command.Parameters.AddWithValue("@IsDefaultTemplate", profile.IsDefaultTemplate ? 1 : 0);
        // The cast to object lets the string and DBNull.Value share one type for ??, so a null
        // LastSynced is stored as SQL NULL.
        command.Parameters.AddWithValue("@LastSynced", profile.LastSynced?.ToString("o") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@CreatedAt", profile.CreatedAt.ToString("o"));
        command.Parameters.AddWithValue("@ModifiedAt", DateTime.UtcNow.ToString("o"));
    }

    private static SheetProfile ReadProfile(SqliteDataReader reader)
    {
        // Columns read with GetOrdinal directly must exist and be non-null, or an exception goes
        // to the calling method, which logs it and returns null or a shorter list. Only the
        // columns read through the OrDefault helpers can be missing.
        var profile = new SheetProfile
        {
            Id = reader.GetInt32(reader.GetOrdinal("Id")),
            Name = reader.GetString(reader.GetOrdinal("Name")),
            // Use GetStringOrDefault for columns added after initial release
            // to handle legacy databases that may not have these columns
            SubnetCidr = GetStringOrDefault(reader, "SubnetCidr"),
            SheetDisplayName = GetStringOrDefault(reader, "SheetDisplayName"),
            SpreadsheetId = reader.GetString(reader.GetOrdinal("SpreadsheetId")),
            TabName = reader.GetString(reader.GetOrdinal("TabName")),
            NameColumn = reader.GetInt32(reader.GetOrdinal("NameColumn")),
            MacAddressColumn = reader.GetInt32(reader.GetOrdinal("MacAddressColumn")),
            IpAddressColumn = reader.GetInt32(reader.GetOrdinal("IpAddressColumn")),
            DeviceTypeColumn = reader.GetInt32(reader.GetOrdinal("DeviceTypeColumn")),
            LocationColumn = reader.GetInt32(reader.GetOrdinal("LocationColumn")),
            NotesColumn = reader.GetInt32(reader.GetOrdinal("NotesColumn")),
            LastSeenColumn = reader.GetInt32(reader.GetOrdinal("LastSeenColumn")),
            VendorColumn = reader.GetInt32(reader.GetOrdinal("VendorColumn")),
            ModelColumn = reader.GetInt32(reader.GetOrdinal("ModelColumn")),
            // Use safe defaults for legacy databases
            HeaderRow = GetIntOrDefault(reader, "HeaderRow", 1),
            StartRow = reader.GetInt32(reader.GetOrdinal("StartRow")),
            SkipBlankRows = reader.GetInt32(reader.GetOrdinal("SkipBlankRows")) == 1,
            IsEnabled = reader.GetInt32(reader.GetOrdinal("IsEnabled")) == 1,
            IsDefaultTemplate = GetIntOrDefault(reader, "IsDefaultTemplate", 0) == 1
        };

        // When LastSynced is NULL, the property keeps whatever default SheetProfile gives it.
        if (!reader.IsDBNull(reader.GetOrdinal("LastSynced")))
            profile.LastSynced = DateTime.Parse(reader.GetString(reader.GetOrdinal("LastSynced")));

        // DateTime.Parse reads the round-trip strings that AddParameters writes. With default
        // styles, a value ending in Z is converted to local time, so the parsed Kind can differ
        // from the UTC value that was stored.
        profile.CreatedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("CreatedAt")));
        profile.ModifiedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("ModifiedAt")));

        return profile;
    }

    /// <summary>
    /// Safely reads a string column, returning empty string if column doesn't exist
    /// (for legacy databases that may not have newer columns like SubnetCidr)
    /// </summary>
    private static string GetStringOrDefault(SqliteDataReader reader, string columnName)
    {
        // GetOrdinal throws ArgumentOutOfRangeException for an unknown column name, and that case
        // is caught below. Both a missing column and a NULL value give an empty string.
        try
        {
            var ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Column doesn't exist in this database
            return string.Empty;
        }
    }

    /// <summary>
    /// Safely reads an integer column, returning default value if column doesn't exist
    /// (for legacy databases that may not have newer columns like HeaderRow or IsDefaultTemplate)
    /// </summary>
    private static int GetIntOrDefault(SqliteDataReader reader, string columnName, int defaultValue)
    {
        // Works the same as GetStringOrDefault but returns the caller's default. For example, with
        // no HeaderRow column, ReadProfile receives 1; with a missing IsDefaultTemplate it
        // receives 0, which reads as false.
        try
        {
            var ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? defaultValue : reader.GetInt32(ordinal);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Column doesn't exist in this database (created before column was added)
            return defaultValue;
        }
    }

    #endregion
}
