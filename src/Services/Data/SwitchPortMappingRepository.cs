using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Data;

/// <summary>
/// Repository for the switch ports that device MACs were learnt on (one row per device and switch).
/// </summary>
public class SwitchPortMappingRepository : ISwitchPortMappingRepository
{
    private readonly string _connectionString;
    private readonly ILogger<SwitchPortMappingRepository> _logger;

    public SwitchPortMappingRepository(DatabaseInitializer dbInitializer, ILogger<SwitchPortMappingRepository> logger)
    {
        _connectionString = dbInitializer.ConnectionString;
        _logger = logger;
    }

    public async Task<SwitchPortMapping?> GetByMacAsync(string macAddress) =>
        (await QueryAsync("SELECT * FROM SwitchPortMappings WHERE DeviceMacAddress = @Mac COLLATE NOCASE ORDER BY DiscoveredAt DESC LIMIT 1", macAddress)
            .ConfigureAwait(false)).FirstOrDefault();

    public Task<List<SwitchPortMapping>> GetAllAsync() =>
        QueryAsync("SELECT * FROM SwitchPortMappings ORDER BY DeviceMacAddress", null);

    public Task UpsertAsync(SwitchPortMapping mapping) =>
        ExecuteAsync(@"INSERT INTO SwitchPortMappings (DeviceMacAddress, SwitchIpAddress, SwitchName, PortIndex, PortName, VlanId, DiscoveredAt)
VALUES (@Mac, @SwitchIp, @SwitchName, @PortIndex, @PortName, @VlanId, @DiscoveredAt)
ON CONFLICT(DeviceMacAddress, SwitchIpAddress) DO UPDATE SET SwitchName = excluded.SwitchName, PortIndex = excluded.PortIndex,
    PortName = excluded.PortName, VlanId = excluded.VlanId, DiscoveredAt = excluded.DiscoveredAt", command =>
        {
            command.Parameters.AddWithValue("@Mac", mapping.DeviceMacAddress);
            command.Parameters.AddWithValue("@SwitchIp", mapping.SwitchIpAddress);
            command.Parameters.AddWithValue("@SwitchName", (object?)mapping.SwitchName ?? DBNull.Value);
            command.Parameters.AddWithValue("@PortIndex", mapping.PortIndex);
            command.Parameters.AddWithValue("@PortName", (object?)mapping.PortName ?? DBNull.Value);
            command.Parameters.AddWithValue("@VlanId", (object?)mapping.VlanId ?? DBNull.Value);
            command.Parameters.AddWithValue("@DiscoveredAt", mapping.DiscoveredAt.ToString("o"));
        });

    public Task DeleteByMacAsync(string macAddress) =>
        ExecuteAsync("DELETE FROM SwitchPortMappings WHERE DeviceMacAddress = @Mac COLLATE NOCASE",
            command => command.Parameters.AddWithValue("@Mac", macAddress));

    private async Task ExecuteAsync(string sql, Action<SqliteCommand> addParameters)
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(sql, connection);
            addParameters(command);
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write switch port mapping");
            throw;
        }
    }

    private async Task<List<SwitchPortMapping>> QueryAsync(string sql, string? macAddress)
    {
        var results = new List<SwitchPortMapping>();

        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Mac", (object?)macAddress ?? DBNull.Value);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var vlan = reader.GetOrdinal("VlanId");
                results.Add(new SwitchPortMapping
                {
                    Id = reader.GetInt32(reader.GetOrdinal("Id")),
                    DeviceMacAddress = reader.GetString(reader.GetOrdinal("DeviceMacAddress")),
                    SwitchIpAddress = reader.GetString(reader.GetOrdinal("SwitchIpAddress")),
                    SwitchName = DeviceRepository.GetNullableString(reader, "SwitchName"),
                    PortIndex = reader.GetInt32(reader.GetOrdinal("PortIndex")),
                    PortName = DeviceRepository.GetNullableString(reader, "PortName"),
                    VlanId = reader.IsDBNull(vlan) ? null : reader.GetInt32(vlan),
                    DiscoveredAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("DiscoveredAt")), null, System.Globalization.DateTimeStyles.RoundtripKind)
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read switch port mappings");
        }

        return results;
    }
}
