/*
 * Stores string secrets by key in an EncryptedCredentials SQLite table, encrypting each value with
 * AES under a key that the constructor builds once from the machine and user names. The
 * constructor reads the connection string, derives the key and creates the table before any other
 * call can run. Each public method opens its own connection. SetAsync encrypts with a fresh IV and
 * upserts the ciphertext and IV as Base64 text, and GetAsync decodes them and decrypts. Because
 * the key depends on the host and user names, values written under one host or account name cannot
 * be read back under another.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using Perceptron.Services.Data;

namespace Perceptron.Services.Credentials;

/// <summary>
/// SQLite-backed credential store for Linux
/// Uses AES encryption with a machine-specific key derived from the hostname and user
/// </summary>
public class LinuxCredentialStore : ICredentialStore
{
	private readonly string _connectionString;
	private readonly ILogger<LinuxCredentialStore> _logger;
	/// <summary>
	/// A SHA-256 digest is 32 bytes, so Aes runs with a 256-bit key; it is computed once and shared
	/// by every Encrypt and Decrypt call.
	/// </summary>
	private readonly byte[] _encryptionKey;

	public LinuxCredentialStore(DatabaseInitializer dbInitializer, ILogger<LinuxCredentialStore> logger)
	{
		_connectionString = dbInitializer.ConnectionString;
		_logger = logger;
		_encryptionKey = DeriveEncryptionKey();

		// Initialize table synchronously to avoid deadlock issues
		EnsureTableExists().GetAwaiter().GetResult();
	}

	public async Task<string?> GetAsync(string key)
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync().ConfigureAwait(false);

			await using var command = new SqliteCommand(
				"SELECT EncryptedValue, IV FROM EncryptedCredentials WHERE Key = @Key",
				connection);
			command.Parameters.AddWithValue("@Key", key);

			await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
			if (await reader.ReadAsync().ConfigureAwait(false))
			{
				var encryptedBase64 = reader.GetString(0);
				var ivBase64 = reader.GetString(1);

				var encryptedValue = Convert.FromBase64String(encryptedBase64);
				var iv = Convert.FromBase64String(ivBase64);

				// A Base64 or decryption error, such as one from a value written under another
				// host or user name, lands in the catch below and comes back as null, the same as
				// an absent key.
				return Decrypt(encryptedValue, iv);
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to read credential {Key}", key);
		}

		return null;
	}

	public async Task SetAsync(string key, string value)
	{
		try
		{
			// Each call generates a new random IV, so storing the same value twice gives different
			// ciphertext.
			var (encryptedValue, iv) = Encrypt(value);

			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync().ConfigureAwait(false);

			// On an existing key the row keeps its key, and the ciphertext and IV are replaced
			// together, because an IV only decrypts the ciphertext it was made with.
			await using var command = new SqliteCommand(
				@"INSERT INTO EncryptedCredentials (Key, EncryptedValue, IV)
VALUES (@Key, @EncryptedValue, @IV)
ON CONFLICT(Key) DO UPDATE SET EncryptedValue = @EncryptedValue, IV = @IV",
				connection);
			command.Parameters.AddWithValue("@Key", key);
			command.Parameters.AddWithValue("@EncryptedValue", Convert.ToBase64String(encryptedValue));
			command.Parameters.AddWithValue("@IV", Convert.ToBase64String(iv));

			await command.ExecuteNonQueryAsync().ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to store credential {Key}", key);
			// Unlike the other public methods, a failed write is rethrown after logging, so
			// callers learn that the secret was not saved.
			throw;
		}
	}

	public async Task DeleteAsync(string key)
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync().ConfigureAwait(false);

			await using var command = new SqliteCommand(
				"DELETE FROM EncryptedCredentials WHERE Key = @Key",
				connection);
			command.Parameters.AddWithValue("@Key", key);

			// Deleting an absent key affects no rows and is not an error; failures are logged but
			// not rethrown.
			await command.ExecuteNonQueryAsync().ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to delete credential {Key}", key);
		}
	}

	public async Task<bool> ExistsAsync(string key)
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync().ConfigureAwait(false);

			await using var command = new SqliteCommand(
				"SELECT 1 FROM EncryptedCredentials WHERE Key = @Key",
				connection);
			command.Parameters.AddWithValue("@Key", key);

			var result = await command.ExecuteScalarAsync().ConfigureAwait(false);
			// SELECT 1 gives 1 for a present key and no row, hence null, for an absent one; any
			// error also reads as false and is not logged.
			return result != null;
		}
		catch
		{
			return false;
		}
	}

	private async Task EnsureTableExists()
	{
		try
		{
			await using var connection = new SqliteConnection(_connectionString);
			await connection.OpenAsync().ConfigureAwait(false);

			await using var command = new SqliteCommand(
				@"CREATE TABLE IF NOT EXISTS EncryptedCredentials (
    Key TEXT PRIMARY KEY,
    EncryptedValue TEXT NOT NULL,
    IV TEXT NOT NULL
);",
				connection);

			// IF NOT EXISTS makes this a no-op once the table exists, so every construction can
			// run it.
			await command.ExecuteNonQueryAsync().ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to create EncryptedCredentials table");
			throw;
		}
	}

	/// <summary>
	/// Derives an encryption key from the machine hostname and current user
	/// This is not cryptographically strong, but provides a reasonable level of obfuscation
	/// </summary>
	private static byte[] DeriveEncryptionKey()
	{
		var machineName = Environment.MachineName;
		var userName = Environment.UserName;
		var combined = $"Perceptron:{machineName}:{userName}";

		using var sha256 = SHA256.Create();
		return sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
	}

	private (byte[] encryptedValue, byte[] iv) Encrypt(string plaintext)
	{
		using var aes = Aes.Create();
		aes.Key = _encryptionKey;
		// Aes.Create defaults to CBC mode with PKCS7 padding, which needs a 16-byte IV per value;
		// the IV is returned so it can be stored beside the ciphertext.
		aes.GenerateIV();

		using var encryptor = aes.CreateEncryptor();
		var plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
		var encryptedValue = encryptor.TransformFinalBlock(plaintextBytes, 0, plaintextBytes.Length);

		return (encryptedValue, aes.IV);
	}

	private string Decrypt(byte[] ciphertext, byte[] iv)
	{
		using var aes = Aes.Create();
		aes.Key = _encryptionKey;
		aes.IV = iv;

		using var decryptor = aes.CreateDecryptor();
		// The padding is checked here, so a wrong key or IV usually throws a
		// CryptographicException, which GetAsync catches.
		var decryptedBytes = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);

		return Encoding.UTF8.GetString(decryptedBytes);
	}
}
