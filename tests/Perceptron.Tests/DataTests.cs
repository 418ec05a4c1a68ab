/*
 * Round-trips data through the repositories and settings services on the shared test database.
 * Each test builds its services over TestDatabase.GetAsync(), writes through them and checks the
 * result by reading it back. For settings, the values are read through newly built service
 * instances, so they must come from the database and not from memory. The devices test also sets
 * SQLite's user_version directly through SchemaVersionAsync to see how DatabaseInitializer treats
 * a higher version, and sets it back before the table is cleared.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Perceptron.Models;
using Perceptron.Models.Firewall;
using Perceptron.Services.Credentials;
using Perceptron.Services.Data;
using Perceptron.Services.Discovery;
using Perceptron.Services.Firewall;
using Perceptron.Services.OvrC;

namespace Perceptron.Tests;

// Shares the settings rows (OvrC, SNMP and its default credentials profile, the first firewall row)
// with OvrCTests, SnmpTests and FirewallTests.
[Collection("Settings")]
public class DataTests
{
    [Fact]
    public async Task Devices_UpsertKeepsFirstSeenAndStoredFields_AndClearEmptiesTheTable()
    {
        var repository = new DeviceRepository(await TestDatabase.GetAsync(), NullLogger<DeviceRepository>.Instance);
        await repository.UpsertDeviceAsync(new DeviceEntity { IpAddress = "10.0.0.5", MacAddress = "AA:BB:CC:00:00:05", Vendor = "Sonos", DeviceName = "Kitchen", Status = 1, FirstSeen = "2026-01-01T00:00:00.0000000Z", LastSeen = "2026-01-01T00:00:00.0000000Z" });
        await repository.UpsertDeviceAsync(new DeviceEntity { IpAddress = "10.0.0.6", MacAddress = "AA:BB:CC:00:00:06", Status = 1, FirstSeen = "2026-01-01T00:00:00.0000000Z", LastSeen = "2026-01-01T00:00:00.0000000Z" });
        // Same IP and MAC as the first row, so this updates that row. The assertions below show
        // the stored vendor and name survive this entity's missing values, while Status and
        // LastSeen take the new values and FirstSeen keeps the first one.
        await repository.UpsertDeviceAsync(new DeviceEntity { IpAddress = "10.0.0.5", MacAddress = "AA:BB:CC:00:00:05", Status = 0, FirstSeen = "2026-02-01T00:00:00.0000000Z", LastSeen = "2026-02-01T00:00:00.0000000Z" });

        var all = (await repository.GetAllDevicesAsync()).ToList();
        // Two rows, not three, because the third upsert merged into the first device.
        Assert.Equal(2, all.Count);
        var kitchen = Assert.Single(all, d => d.IpAddress == "10.0.0.5");
        Assert.Equal(("Sonos", "Kitchen", 0), (kitchen.Vendor, kitchen.DeviceName, kitchen.Status));
        Assert.Equal(("2026-01-01T00:00:00.0000000Z", "2026-02-01T00:00:00.0000000Z"), (kitchen.FirstSeen, kitchen.LastSeen));

        // A file written by a newer build keeps its rows and its version when this build starts on it.
        await SchemaVersionAsync(8);
        // With user_version at 8, the initializer must leave both the version and the existing
        // rows as they are, which the next two assertions check.
        await new DatabaseInitializer(NullLogger<DatabaseInitializer>.Instance).InitializeAsync();
        Assert.Equal(8L, await SchemaVersionAsync());
        Assert.Equal(2, (await repository.GetAllDevicesAsync()).Count());
        // Puts user_version back to 7 so the shared database is not left marked with the higher
        // version for the rest of the run.
        await SchemaVersionAsync(7);

        // Removes every device row, including the two inserted here.
        await repository.DeleteAllDevicesAsync();
        Assert.Empty(await repository.GetAllDevicesAsync());
    }

    /// <summary>
    /// Reads user_version when set is null and writes it otherwise. SQLite returns the read value
    /// as a long, hence the 8L comparison, and the write returns no row, so the result is then
    /// null. It opens its own connection from the shared database's connection string, apart from
    /// the repository's.
    /// </summary>
    private static async Task<object?> SchemaVersionAsync(int? set = null)
    {
        await using var connection = new SqliteConnection((await TestDatabase.GetAsync()).ConnectionString);
        await connection.OpenAsync();
        await using var command = new SqliteCommand(set == null ? "PRAGMA user_version;" : $"PRAGMA user_version = {set};", connection);
        return await command.ExecuteScalarAsync();
    }

    [Fact]
    public async Task Settings_SavedThroughTheServices_AreReadBackAfterAFreshLoad()
    {
        var db = await TestDatabase.GetAsync();
        var credentialStore = new LinuxCredentialStore(db, NullLogger<LinuxCredentialStore>.Instance);
        // The local factories build a new service on every call, so the Again instances below load
        // from the database and not from the first instance's memory.
        OvrCSettingsService NewOvrC() => new(new OvrCSettingsRepository(db, NullLogger<OvrCSettingsRepository>.Instance), credentialStore, NullLogger<OvrCSettingsService>.Instance);
        SnmpSettingsService NewSnmp() => new(new SnmpCredentialsRepository(db, NullLogger<SnmpCredentialsRepository>.Instance), new SnmpSettingsRepository(db, NullLogger<SnmpSettingsRepository>.Instance), NullLogger<SnmpSettingsService>.Instance);

        var ovrc = NewOvrC();
        await ovrc.LoadAsync();
        ovrc.BaseUrl = "http://127.0.0.1:5999";
        ovrc.AutoRefreshIntervalMinutes = 7;
        await ovrc.SaveAsync();
        // The OvrC username and password go through the credential store built over the same
        // database, and the second instance reads them back from there.
        await ovrc.SaveCredentialsAsync("installer", "secret");

        var snmp = NewSnmp();
        await snmp.LoadAsync();
        snmp.AutoDiscoverSwitchPorts = true;
        await snmp.SaveAsync();
        // The settings panel saves the default profile (Id 0) again on every change.
        await snmp.SaveCredentialsAsync(snmp.GetDefaultCredentials() with { CommunityString = "first" });
        // The second save starts from the defaults as returned after the first save, so its copy
        // still holds the community string set there. The assertions show both saves land in the
        // one default profile, with no second row.
        await snmp.SaveCredentialsAsync(snmp.GetDefaultCredentials() with { Version = SnmpVersion.V3, Username = "v3user", AuthProtocol = AuthProtocol.SHA });

        var ovrcAgain = NewOvrC();
        await ovrcAgain.LoadAsync();
        Assert.Equal(("http://127.0.0.1:5999", 7), (ovrcAgain.BaseUrl, ovrcAgain.AutoRefreshIntervalMinutes));
        Assert.Equal(("installer", "secret"), (await ovrcAgain.GetUsernameAsync(), await ovrcAgain.GetPasswordAsync()));

        var snmpAgain = NewSnmp();
        await snmpAgain.LoadAsync();
        Assert.True(snmpAgain.AutoDiscoverSwitchPorts);
        var credentials = snmpAgain.GetDefaultCredentials();
        Assert.Equal((SnmpVersion.V3, "v3user", AuthProtocol.SHA, "first"), (credentials.Version, credentials.Username, credentials.AuthProtocol, credentials.CommunityString));
        Assert.Single(await snmpAgain.GetAllCredentialsAsync());
    }

    [Fact]
    public async Task Firewall_PrimarySettingsAreLoadedEvenWhenDisabled()
    {
        var db = await TestDatabase.GetAsync();
        var service = new FirewallSettingsService(
            new FirewallSettingsRepository(db, NullLogger<FirewallSettingsRepository>.Instance),
            new LinuxCredentialStore(db, NullLogger<LinuxCredentialStore>.Instance),
            NullLogger<FirewallSettingsService>.Instance,
            NullLoggerFactory.Instance);

        // Saved over the first row, as the settings screens do, so the result holds whichever test ran first.
        var settings = await service.GetPrimaryAsync() ?? new FirewallSettings();
        (settings.Name, settings.BaseUrl, settings.IsEnabled) = ("Office", "https://127.0.0.1:8443", false);
        // Saved with IsEnabled false, so the read below checks that GetPrimaryAsync still returns
        // the row rather than passing over a disabled firewall.
        await service.SaveAsync(settings);

        var primary = await service.GetPrimaryAsync();
        Assert.NotNull(primary);
        Assert.Equal(("Office", "https://127.0.0.1:8443", false), (primary.Name, primary.BaseUrl, primary.IsEnabled));
    }
}
