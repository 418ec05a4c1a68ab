/*
 * Reads and writes discovered devices and scan sessions in SQLite. Every method opens a fresh
 * connection from DatabaseInitializer's connection string. Reads log errors and return null or the
 * rows read so far; writes log and rethrow. Devices are upserted on the pair of MAC and IP, so one
 * MAC can own several rows. ReadDevice and GetNullableString turn reader rows into entities, and
 * other repositories reuse GetNullableString.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Data;

/// <summary>
/// Repository for discovered devices and scan sessions stored in SQLite.
/// </summary>
public class DeviceRepository : IDeviceRepository
{
    private readonly string _connectionString;
    private readonly ILogger<DeviceRepository> _logger;

    public DeviceRepository(DatabaseInitializer dbInitializer, ILogger<DeviceRepository> logger)
    {
        _connectionString = dbInitializer.ConnectionString;
        _logger = logger;
    }

    /// <summary>
    /// Newest LastSeen first. If reading fails partway, the rows already read are still returned
    /// after the error is logged.
    /// </summary>
    public async Task<IEnumerable<DeviceEntity>> GetAllDevicesAsync()
    {
        var results = new List<DeviceEntity>();

        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // LastSeen is text, so this ordering is the string order of the stored timestamps.
            await using var command = new SqliteCommand("SELECT * FROM Devices ORDER BY LastSeen DESC", connection);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                results.Add(ReadDevice(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get all devices");
        }

        return results;
    }

    /// <summary>
    /// A MAC can have one row per IP, so the most recently seen row wins. The match ignores case.
    /// </summary>
    public Task<DeviceEntity?> GetDeviceByMacAsync(string macAddress) =>
        GetSingleAsync("SELECT * FROM Devices WHERE MacAddress = @Value COLLATE NOCASE ORDER BY LastSeen DESC LIMIT 1", macAddress);

    public Task<DeviceEntity?> GetDeviceByIdAsync(int id) =>
        GetSingleAsync("SELECT * FROM Devices WHERE Id = @Value", id);

    /// <summary>
    /// A device is one row per (MacAddress, IpAddress), the table's unique key. An existing row keeps
    /// its FirstSeen and every stored column that the caller leaves null.
    /// </summary>
    public async Task<int> UpsertDeviceAsync(DeviceEntity device)
    {
        // Returns the row's Id and also writes it back into device.Id.
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // COALESCE keeps the stored value only when the incoming one is NULL. An empty string
            // still overwrites: a stored DeviceName "Printer" stays when the caller passes null,
            // but becomes "" when the caller passes "". Status and LastSeen are always replaced.
            const string sql = @"
INSERT INTO Devices (IpAddress, MacAddress, DeviceName, Vendor, Model, DeviceType, Status, FirstSeen, LastSeen,
                     MdnsName, DnsName, UpnpName, SelectedNameSource, RawDiscoveryData)
VALUES (@IpAddress, @MacAddress, @DeviceName, @Vendor, @Model, @DeviceType, @Status, @FirstSeen, @LastSeen,
        @MdnsName, @DnsName, @UpnpName, @SelectedNameSource, @RawDiscoveryData)
ON CONFLICT(MacAddress, IpAddress) DO UPDATE SET
    DeviceName = COALESCE(excluded.DeviceName, Devices.DeviceName),
    Vendor = COALESCE(excluded.Vendor, Devices.Vendor),
    Model = COALESCE(excluded.Model, Devices.Model),
    DeviceType = COALESCE(excluded.DeviceType, Devices.DeviceType),
    Status = excluded.Status,
    LastSeen = excluded.LastSeen,
    MdnsName = COALESCE(excluded.MdnsName, Devices.MdnsName),
    DnsName = COALESCE(excluded.DnsName, Devices.DnsName),
    UpnpName = COALESCE(excluded.UpnpName, Devices.UpnpName),
    SelectedNameSource = COALESCE(excluded.SelectedNameSource, Devices.SelectedNameSource),
    RawDiscoveryData = COALESCE(excluded.RawDiscoveryData, Devices.RawDiscoveryData);
SELECT Id FROM Devices WHERE MacAddress = @MacAddress AND IpAddress = @IpAddress";
            await using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@IpAddress", device.IpAddress);
            command.Parameters.AddWithValue("@MacAddress", device.MacAddress);
            command.Parameters.AddWithValue("@DeviceName", (object?)device.DeviceName ?? DBNull.Value);
            command.Parameters.AddWithValue("@Vendor", (object?)device.Vendor ?? DBNull.Value);
            command.Parameters.AddWithValue("@Model", (object?)device.Model ?? DBNull.Value);
            command.Parameters.AddWithValue("@DeviceType", (object?)device.DeviceType ?? DBNull.Value);
            command.Parameters.AddWithValue("@Status", device.Status);
            // Used only when a new row is inserted; the conflict branch never sets FirstSeen.
            command.Parameters.AddWithValue("@FirstSeen", device.FirstSeen);
            command.Parameters.AddWithValue("@LastSeen", device.LastSeen);
            command.Parameters.AddWithValue("@MdnsName", (object?)device.MdnsName ?? DBNull.Value);
            command.Parameters.AddWithValue("@DnsName", (object?)device.DnsName ?? DBNull.Value);
            command.Parameters.AddWithValue("@UpnpName", (object?)device.UpnpName ?? DBNull.Value);
            command.Parameters.AddWithValue("@SelectedNameSource", (object?)device.SelectedNameSource ?? DBNull.Value);
            command.Parameters.AddWithValue("@RawDiscoveryData", (object?)device.RawDiscoveryData ?? DBNull.Value);

            // The scalar comes from the trailing SELECT, the only statement that returns a row.
            device.Id = Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false));
            return device.Id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to upsert device {Mac} {Ip}", device.MacAddress, device.IpAddress);
            throw;
        }
    }

    public Task DeleteDeviceAsync(int id) =>
        ExecuteAsync("DELETE FROM Devices WHERE Id = @Id", command => command.Parameters.AddWithValue("@Id", id));

    /// <summary>
    /// The statement takes no parameters, so the callback does nothing.
    /// </summary>
    public Task DeleteAllDevicesAsync() => ExecuteAsync("DELETE FROM Devices", _ => { });

    public async Task<int> CreateScanSessionAsync(ScanSession session)
    {
        // The INSERT and last_insert_rowid run in one command on one connection, so the returned
        // rowid is the session just inserted.
        session.Id = Convert.ToInt32(await ExecuteAsync(
            "INSERT INTO ScanSessions (InterfaceName, SubnetRange, StartTime, EndTime, DevicesFound) VALUES (@InterfaceName, @SubnetRange, @StartTime, @EndTime, @DevicesFound); SELECT last_insert_rowid();",
            command => AddSessionParameters(command, session)).ConfigureAwait(false));
        return session.Id;
    }

    /// <summary>
    /// The scalar result is ignored, and an unknown Id simply updates no row.
    /// </summary>
    public Task UpdateScanSessionAsync(ScanSession session) =>
        ExecuteAsync(
            "UPDATE ScanSessions SET InterfaceName = @InterfaceName, SubnetRange = @SubnetRange, StartTime = @StartTime, EndTime = @EndTime, DevicesFound = @DevicesFound WHERE Id = @Id",
            command =>
            {
                AddSessionParameters(command, session);
                command.Parameters.AddWithValue("@Id", session.Id);
            });

    public async Task<ScanSession?> GetLatestScanSessionAsync()
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // Highest Id is taken as the latest session; StartTime is not consulted.
            await using var command = new SqliteCommand("SELECT * FROM ScanSessions ORDER BY Id DESC LIMIT 1", connection);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (await reader.ReadAsync().ConfigureAwait(false))
            {
                return new ScanSession
                {
                    Id = reader.GetInt32(reader.GetOrdinal("Id")),
                    InterfaceName = reader.GetString(reader.GetOrdinal("InterfaceName")),
                    SubnetRange = reader.GetString(reader.GetOrdinal("SubnetRange")),
                    StartTime = reader.GetString(reader.GetOrdinal("StartTime")),
                    EndTime = GetNullableString(reader, "EndTime"),
                    DevicesFound = reader.GetInt32(reader.GetOrdinal("DevicesFound"))
                };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get the latest scan session");
        }

        return null;
    }

    private async Task<DeviceEntity?> GetSingleAsync(string sql, object value)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Value", value);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (await reader.ReadAsync().ConfigureAwait(false))
            {
                return ReadDevice(reader);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get device by {Value}", value);
        }

        return null;
    }

    /// <summary>
    /// Shared write path: the callback binds parameters, and the first column of the first row
    /// returned, if any, is passed back. Errors are logged and rethrown so callers see failed
    /// writes.
    /// </summary>
    private async Task<object?> ExecuteAsync(string sql, Action<SqliteCommand> addParameters)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(sql, connection);
            addParameters(command);
            return await command.ExecuteScalarAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Device database write failed");
            throw;
        }
    }

    private static void AddSessionParameters(SqliteCommand command, ScanSession session)
    {
        command.Parameters.AddWithValue("@InterfaceName", session.InterfaceName);
        command.Parameters.AddWithValue("@SubnetRange", session.SubnetRange);
        command.Parameters.AddWithValue("@StartTime", session.StartTime);
        command.Parameters.AddWithValue("@EndTime", (object?)session.EndTime ?? DBNull.Value);
        command.Parameters.AddWithValue("@DevicesFound", session.DevicesFound);
    }

    /// <summary>
    /// Columns are read by name. A NULL in a column read with GetString, such as IpAddress or
    /// FirstSeen, throws, and the calling method then logs the error.
    /// </summary>
    private static DeviceEntity ReadDevice(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt32(reader.GetOrdinal("Id")),
        IpAddress = reader.GetString(reader.GetOrdinal("IpAddress")),
        MacAddress = reader.GetString(reader.GetOrdinal("MacAddress")),
        DeviceName = GetNullableString(reader, "DeviceName"),
        Vendor = GetNullableString(reader, "Vendor"),
        Model = GetNullableString(reader, "Model"),
        DeviceType = GetNullableString(reader, "DeviceType"),
        Status = reader.GetInt32(reader.GetOrdinal("Status")),
        FirstSeen = reader.GetString(reader.GetOrdinal("FirstSeen")),
        LastSeen = reader.GetString(reader.GetOrdinal("LastSeen")),
        MdnsName = GetNullableString(reader, "MdnsName"),
        DnsName = GetNullableString(reader, "DnsName"),
        UpnpName = GetNullableString(reader, "UpnpName"),
        SelectedNameSource = GetNullableString(reader, "SelectedNameSource"),
        RawDiscoveryData = GetNullableString(reader, "RawDiscoveryData")
    };

    /// <summary>
    /// Maps a NULL column to null. It is internal so the Apple device and firewall settings
    /// repositories can reuse it.
    /// </summary>
    internal static string? GetNullableString(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }
}
