/*
 * Reads and writes rows of a VendorModels SQLite table, keyed by vendor plus model identifier, and
 * turns each row into a VendorModelEntry through MapFromReader. Each public method opens its own
 * connection, and every failure is logged and swallowed: lookups give null, lists come back empty
 * or partial, counts give zero and writes simply stop. Writes are upserts on (Vendor,
 * ModelIdentifier), so writing the same entry again updates its row instead of adding one.
 * FindMatchingModelAsync adds a prefix search on top of the exact lookup, and BulkInsertAsync
 * reuses one command inside a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Data;

/// <summary>
/// SQLite implementation of vendor model repository
/// </summary>
public class VendorModelRepository : IVendorModelRepository
{
	private readonly string _connectionString;
	private readonly ILogger<VendorModelRepository> _logger;

	public VendorModelRepository(DatabaseInitializer dbInitializer, ILogger<VendorModelRepository> logger)
	{
		_connectionString = dbInitializer.ConnectionString;
		_logger = logger;
	}

	/// <summary>
	/// The upserts conflict on (Vendor, ModelIdentifier), so at most one row matches here. The
	/// result is null both when no row exists and when the query fails, and callers cannot tell the
	/// two apart.
	/// </summary>
	public async Task<VendorModelEntry?> GetByModelIdentifierAsync(string vendor, string modelIdentifier, CancellationToken cancellationToken = default)
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

			await using var command = new SqliteCommand("SELECT * FROM VendorModels WHERE Vendor = @Vendor AND ModelIdentifier = @ModelIdentifier", connection);
			command.Parameters.AddWithValue("@Vendor", vendor);
			command.Parameters.AddWithValue("@ModelIdentifier", modelIdentifier);

			await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
			if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			{
				return MapFromReader(reader);
			}

			return null;
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Failed to get vendor model {Vendor}/{ModelIdentifier}", vendor, modelIdentifier);
			return null;
		}
	}

	public async Task<IReadOnlyList<VendorModelEntry>> GetByVendorAsync(string vendor, CancellationToken cancellationToken = default)
	{
		var results = new List<VendorModelEntry>();

		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

			await using var command = new SqliteCommand("SELECT * FROM VendorModels WHERE Vendor = @Vendor ORDER BY ModelIdentifier", connection);
			command.Parameters.AddWithValue("@Vendor", vendor);

			await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
			// Rows arrive sorted by ModelIdentifier. If reading fails midway, the catch keeps the
			// entries already mapped, and they are returned as a partial list.
			while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			{
				results.Add(MapFromReader(reader));
			}
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Failed to get vendor models for {Vendor}", vendor);
		}

		return results;
	}

	public async Task<VendorModelEntry?> FindMatchingModelAsync(string vendor, string modelIdentifier, CancellationToken cancellationToken = default)
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

			// First try exact match
			var exactMatch = await GetByModelIdentifierAsync(vendor, modelIdentifier, cancellationToken).ConfigureAwait(false);
			// The exact lookup runs on its own connection, so the connection opened above serves
			// only the prefix query below.
			if (exactMatch != null)
			{
				return exactMatch;
			}

			// Try prefix match (longest matching prefix)
			await using var command = new SqliteCommand(
				@"SELECT * FROM VendorModels
WHERE Vendor = @Vendor
AND (@ModelIdentifier LIKE ModelIdentifier || '%' OR ModelIdentifier LIKE @ModelIdentifier || '%')
ORDER BY LENGTH(ModelIdentifier) DESC
LIMIT 1",
				connection);
			// The prefix query matches in both directions. A stored 'ABC' matches a lookup of
			// 'ABC-12' because the lookup begins with it, and a stored 'ABC-12' matches a lookup
			// of 'ABC' because the stored identifier begins with the lookup. The longest stored
			// identifier wins, and ties of equal length have no set order. LIKE treats % and _
			// inside identifiers as wildcards and, in SQLite, ignores ASCII case, while the Vendor
			// comparison stays exact.
			command.Parameters.AddWithValue("@Vendor", vendor);
			command.Parameters.AddWithValue("@ModelIdentifier", modelIdentifier);

			await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
			if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			{
				return MapFromReader(reader);
			}

			return null;
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Failed to find matching model for {Vendor}/{ModelIdentifier}", vendor, modelIdentifier);
			return null;
		}
	}

	public async Task InsertOrUpdateAsync(VendorModelEntry entry, CancellationToken cancellationToken = default)
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

			await using var command = new SqliteCommand(
				@"INSERT INTO VendorModels (Vendor, ModelIdentifier, ModelName, DeviceType, Notes, IsDiscontinued, LastUpdated)
VALUES (@Vendor, @ModelIdentifier, @ModelName, @DeviceType, @Notes, @IsDiscontinued, @LastUpdated)
ON CONFLICT(Vendor, ModelIdentifier) DO UPDATE SET
    ModelName = excluded.ModelName,
    DeviceType = excluded.DeviceType,
    Notes = excluded.Notes,
    IsDiscontinued = excluded.IsDiscontinued,
    LastUpdated = excluded.LastUpdated;",
				connection);

			command.Parameters.AddWithValue("@Vendor", entry.Vendor);
			command.Parameters.AddWithValue("@ModelIdentifier", entry.ModelIdentifier);
			command.Parameters.AddWithValue("@ModelName", entry.ModelName);
			// Optional fields that are null are sent as DBNull, since this provider needs DBNull
			// rather than a plain null to write SQL NULL.
			command.Parameters.AddWithValue("@DeviceType", entry.DeviceType ?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@Notes", entry.Notes ?? (object)DBNull.Value);
			// A bool is stored as the integer 1 or 0, which MapFromReader turns back by comparing
			// with 1.
			command.Parameters.AddWithValue("@IsDiscontinued", entry.IsDiscontinued ?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@LastUpdated", entry.LastUpdated);

			await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			// The error is not rethrown, so the caller sees a completed task even when nothing was
			// written.
			_logger.LogWarning(ex, "Failed to insert/update vendor model {Vendor}/{ModelIdentifier}", entry.Vendor, entry.ModelIdentifier);
		}
	}

	public async Task BulkInsertAsync(IEnumerable<VendorModelEntry> entries, CancellationToken cancellationToken = default)
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

			// All rows go through one transaction. If any row throws, the uncommitted transaction
			// is disposed and rolls back every row already executed, so the batch lands all at
			// once or not at all.
			await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

			await using var command = new SqliteCommand(
				@"INSERT INTO VendorModels (Vendor, ModelIdentifier, ModelName, DeviceType, Notes, IsDiscontinued, LastUpdated)
VALUES (@Vendor, @ModelIdentifier, @ModelName, @DeviceType, @Notes, @IsDiscontinued, @LastUpdated)
ON CONFLICT(Vendor, ModelIdentifier) DO UPDATE SET
    ModelName = excluded.ModelName,
    DeviceType = excluded.DeviceType,
    Notes = excluded.Notes,
    IsDiscontinued = excluded.IsDiscontinued,
    LastUpdated = excluded.LastUpdated;",
				connection,
				(SqliteTransaction)transaction);

			// The parameters are declared once with fixed types, and only their values change for
			// each entry, so the same command runs for every row.
			var vendorParam = command.Parameters.Add("@Vendor", SqliteType.Text);
			var modelIdParam = command.Parameters.Add("@ModelIdentifier", SqliteType.Text);
			var modelNameParam = command.Parameters.Add("@ModelName", SqliteType.Text);
			var deviceTypeParam = command.Parameters.Add("@DeviceType", SqliteType.Text);
			var notesParam = command.Parameters.Add("@Notes", SqliteType.Text);
			var discontinuedParam = command.Parameters.Add("@IsDiscontinued", SqliteType.Integer);
			var lastUpdatedParam = command.Parameters.Add("@LastUpdated", SqliteType.Text);

			int count = 0;
			foreach (var entry in entries)
			{
				if (cancellationToken.IsCancellationRequested)
				{
					break;
				}

				vendorParam.Value = entry.Vendor;
				modelIdParam.Value = entry.ModelIdentifier;
				modelNameParam.Value = entry.ModelName;
				deviceTypeParam.Value = entry.DeviceType ?? (object)DBNull.Value;
				notesParam.Value = entry.Notes ?? (object)DBNull.Value;
				discontinuedParam.Value = entry.IsDiscontinued ?? (object)DBNull.Value;
				lastUpdatedParam.Value = entry.LastUpdated;
				await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
				// The count includes only entries actually executed, so the logged number can be
				// smaller than the input when the loop stops early on cancellation.
				count++;
			}

			await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
			_logger.LogInformation("Bulk inserted {Count} vendor model entries", count);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to bulk insert vendor models");
		}
	}

	public async Task DeleteByVendorAsync(string vendor, CancellationToken cancellationToken = default)
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

			await using var command = new SqliteCommand("DELETE FROM VendorModels WHERE Vendor = @Vendor", connection);
			command.Parameters.AddWithValue("@Vendor", vendor);
			// ExecuteNonQueryAsync returns the number of affected rows, which is zero if the
			// vendor had none.
			var deleted = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
			_logger.LogDebug("Deleted {Count} vendor model entries for {Vendor}", deleted, vendor);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to delete vendor models for {Vendor}", vendor);
		}
	}

	public async Task<string?> GetLastUpdatedAsync(string vendor, CancellationToken cancellationToken = default)
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

			await using var command = new SqliteCommand("SELECT MAX(LastUpdated) FROM VendorModels WHERE Vendor = @Vendor", connection);
			command.Parameters.AddWithValue("@Vendor", vendor);

			var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
			// MAX over no rows still returns one row holding SQL NULL, read back as DBNull and
			// turned into null here. MAX compares the stored strings, so the result is the latest
			// time only when every value uses one sortable format, such as ISO 8601.
			return result == DBNull.Value || result == null ? null : result.ToString();
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Failed to get last updated timestamp for {Vendor}", vendor);
			return null;
		}
	}

	public async Task<int> GetCountAsync(string vendor, CancellationToken cancellationToken = default)
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

			await using var command = new SqliteCommand("SELECT COUNT(*) FROM VendorModels WHERE Vendor = @Vendor", connection);
			command.Parameters.AddWithValue("@Vendor", vendor);

			var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
			// COUNT(*) always returns one row, so the scalar is a number, 0 for an unknown vendor;
			// a failure also gives 0.
			return Convert.ToInt32(result);
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Failed to get vendor model count for {Vendor}", vendor);
			return 0;
		}
	}

	/// <summary>
	/// Columns are read by name, not by position, so the SELECT * queries above do not depend on
	/// column order. DeviceType, Notes and IsDiscontinued may be NULL and become null, and any
	/// IsDiscontinued value other than 1 becomes false. The remaining columns must be non-null, or
	/// the read throws into the calling method's catch.
	/// </summary>
	private static VendorModelEntry MapFromReader(SqliteDataReader reader)
	{
		var deviceTypeOrdinal = reader.GetOrdinal("DeviceType");
		var notesOrdinal = reader.GetOrdinal("Notes");
		var isDiscontinuedOrdinal = reader.GetOrdinal("IsDiscontinued");

		return new VendorModelEntry
		{
			Id = reader.GetInt32(reader.GetOrdinal("Id")),
			Vendor = reader.GetString(reader.GetOrdinal("Vendor")),
			ModelIdentifier = reader.GetString(reader.GetOrdinal("ModelIdentifier")),
			ModelName = reader.GetString(reader.GetOrdinal("ModelName")),
			DeviceType = reader.IsDBNull(deviceTypeOrdinal) ? null : reader.GetString(deviceTypeOrdinal),
			Notes = reader.IsDBNull(notesOrdinal) ? null : reader.GetString(notesOrdinal),
			IsDiscontinued = reader.IsDBNull(isDiscontinuedOrdinal) ? null : reader.GetInt32(isDiscontinuedOrdinal) == 1,
			LastUpdated = reader.GetString(reader.GetOrdinal("LastUpdated"))
		};
	}
}
