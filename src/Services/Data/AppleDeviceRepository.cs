/*
 * Stores Apple model identifiers with their device names in the AppleDevices table of SQLite. Each
 * call opens its own connection from the connection string that DatabaseInitializer provides.
 * Reads fail quietly: they log at debug level and return null or 0. Writes log a warning and
 * rethrow. Single inserts go through the same transactional bulk path as batch imports.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Data;

/// <summary>
/// SQLite implementation of the local Apple device model database (table AppleDevices).
/// </summary>
public class AppleDeviceRepository : IAppleDeviceRepository
{
	/// <summary>
	/// Upsert keyed on ModelIdentifier. On conflict it overwrites every other column with the
	/// incoming values, so a null DeviceType, Generation or ReleaseYear clears the stored value.
	/// </summary>
	private const string UpsertSql = @"INSERT INTO AppleDevices (ModelIdentifier, DeviceName, DeviceType, Generation, ReleaseYear, LastUpdated)
VALUES (@ModelIdentifier, @DeviceName, @DeviceType, @Generation, @ReleaseYear, @LastUpdated)
ON CONFLICT(ModelIdentifier) DO UPDATE SET
    DeviceName = excluded.DeviceName,
    DeviceType = excluded.DeviceType,
    Generation = excluded.Generation,
    ReleaseYear = excluded.ReleaseYear,
    LastUpdated = excluded.LastUpdated;";

	private readonly string _connectionString;
	private readonly ILogger<AppleDeviceRepository> _logger;

	public AppleDeviceRepository(DatabaseInitializer dbInitializer, ILogger<AppleDeviceRepository> logger)
	{
		_connectionString = dbInitializer.ConnectionString;
		_logger = logger;
	}

	/// <summary>
	/// Returns null both when no row matches and when the query fails; the failure is logged only
	/// at debug level.
	/// </summary>
	public async Task<AppleDeviceEntry?> GetByModelIdentifierAsync(string modelIdentifier, CancellationToken cancellationToken = default)
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

			// COLLATE NOCASE makes the lookup ignore case, so "macbookpro18,1" finds a row stored
			// as "MacBookPro18,1".
			await using var command = new SqliteCommand("SELECT * FROM AppleDevices WHERE ModelIdentifier = @ModelIdentifier COLLATE NOCASE", connection);
			command.Parameters.AddWithValue("@ModelIdentifier", modelIdentifier);

			await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
			if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			{
				// ReleaseYear is the only nullable integer column, so its ordinal is looked up
				// once for both the null check and the read.
				var releaseYear = reader.GetOrdinal("ReleaseYear");
				return new AppleDeviceEntry
				{
					Id = reader.GetInt32(reader.GetOrdinal("Id")),
					ModelIdentifier = reader.GetString(reader.GetOrdinal("ModelIdentifier")),
					DeviceName = reader.GetString(reader.GetOrdinal("DeviceName")),
					DeviceType = DeviceRepository.GetNullableString(reader, "DeviceType"),
					Generation = DeviceRepository.GetNullableString(reader, "Generation"),
					ReleaseYear = reader.IsDBNull(releaseYear) ? null : reader.GetInt32(releaseYear),
					LastUpdated = reader.GetString(reader.GetOrdinal("LastUpdated"))
				};
			}

			return null;
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Failed to get Apple device {ModelIdentifier}", modelIdentifier);
			return null;
		}
	}

	/// <summary>
	/// Wraps the entry in a one-element collection so that single and batch writes share the same
	/// upsert and transaction.
	/// </summary>
	public Task InsertOrUpdateAsync(AppleDeviceEntry entry, CancellationToken cancellationToken = default) =>
		BulkInsertAsync([entry], cancellationToken);

	public async Task BulkInsertAsync(IEnumerable<AppleDeviceEntry> entries, CancellationToken cancellationToken = default)
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

			// All entries are written in one transaction. If any entry throws, or cancellation
			// interrupts the loop, the transaction is disposed uncommitted and none of the batch
			// is kept.
			await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
			await using var command = new SqliteCommand(UpsertSql, connection, (SqliteTransaction)transaction);

			// Parameters are created once and only their values change per entry, so one command
			// serves the whole batch.
			var modelIdParam = command.Parameters.Add("@ModelIdentifier", SqliteType.Text);
			var deviceNameParam = command.Parameters.Add("@DeviceName", SqliteType.Text);
			var deviceTypeParam = command.Parameters.Add("@DeviceType", SqliteType.Text);
			var generationParam = command.Parameters.Add("@Generation", SqliteType.Text);
			var releaseYearParam = command.Parameters.Add("@ReleaseYear", SqliteType.Integer);
			var lastUpdatedParam = command.Parameters.Add("@LastUpdated", SqliteType.Text);

			int count = 0;
			foreach (var entry in entries)
			{
				// Checked before each row, so a long import stops between rows instead of running
				// to the end.
				cancellationToken.ThrowIfCancellationRequested();

				modelIdParam.Value = entry.ModelIdentifier;
				deviceNameParam.Value = entry.DeviceName;
				deviceTypeParam.Value = entry.DeviceType ?? (object)DBNull.Value;
				generationParam.Value = entry.Generation ?? (object)DBNull.Value;
				releaseYearParam.Value = entry.ReleaseYear ?? (object)DBNull.Value;
				// An entry without a LastUpdated value is stamped with the current UTC time in
				// round-trip format.
				lastUpdatedParam.Value = string.IsNullOrEmpty(entry.LastUpdated) ? DateTime.UtcNow.ToString("o") : entry.LastUpdated;
				await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
				count++;
			}

			// Only this commit makes the batch permanent. The debug count is logged only after it
			// succeeds.
			await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
			_logger.LogDebug("Stored {Count} Apple device entries", count);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to store Apple device entries");
			throw;
		}
	}

	public async Task<string?> GetLastUpdatedAsync(CancellationToken cancellationToken = default)
	{
		var result = await ScalarAsync("SELECT MAX(LastUpdated) FROM AppleDevices", cancellationToken).ConfigureAwait(false);
		// MAX over an empty table returns NULL (DBNull), and a failed query returns null; both
		// give null here. The maximum is compared as text.
		return result == DBNull.Value || result == null ? null : result.ToString();
	}

	public async Task<int> GetCountAsync(CancellationToken cancellationToken = default) =>
		Convert.ToInt32(await ScalarAsync("SELECT COUNT(*) FROM AppleDevices", cancellationToken).ConfigureAwait(false));

	/// <summary>
	/// Shared by the two aggregate reads. It swallows every exception and logs the SQL text at
	/// debug level.
	/// </summary>
	private async Task<object?> ScalarAsync(string sql, CancellationToken cancellationToken)
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

			await using var command = new SqliteCommand(sql, connection);
			return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Apple device query failed: {Sql}", sql);
			return null;
		}
	}
}
