using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Perceptron.Models;
using Perceptron.Services.Data;
using Perceptron.Services.Discovery;
using Perceptron.Services.SNMP;
using Perceptron.Services.SNMP.Profiles;

namespace Perceptron.Tests;

/// <summary>The program's SNMP code through the Lextm.SharpSnmpLib stand-in against snmpd (see SnmpdFixture).</summary>
[Collection("Settings")]
public class SnmpTests : IClassFixture<SnmpdFixture>
{
    private const string Agent = "127.0.0.1";

    /// <summary>SNMP and switch port mapping switched on and the default profile saved, as the settings panel does.</summary>
    private static async Task<SnmpSettingsService> SettingsAsync(SnmpCredentials credentials)
    {
        var db = await TestDatabase.GetAsync();
        var settings = new SnmpSettingsService(new SnmpCredentialsRepository(db, NullLogger<SnmpCredentialsRepository>.Instance),
            new SnmpSettingsRepository(db, NullLogger<SnmpSettingsRepository>.Instance), NullLogger<SnmpSettingsService>.Instance);
        await settings.LoadAsync();
        settings.IsSnmpEnabled = settings.AutoDiscoverSwitchPorts = true;
        await settings.SaveCredentialsAsync(credentials);
        return settings;
    }

    private static async Task<SnmpDeviceInfo?> SystemInfoAsync(SnmpCredentials credentials) =>
        await new SnmpScanner(await SettingsAsync(credentials), NullLogger<SnmpScanner>.Instance).GetSystemInfoAsync(Agent);

    [Fact]
    public async Task SystemInfo_IsReadOverV2cAndV3AuthPriv_AndAWrongCommunityGivesNullAfterTheTimeout()
    {
        var v2c = await SystemInfoAsync(SnmpCredentials.CreateDefault());
        Assert.Equal(("test-ap", "Ruckus Unleashed test agent", "1.3.6.1.4.1.25053.3.1.4.1", "Lab"), (v2c?.SysName, v2c?.SysDescr, v2c?.SysObjectId, v2c?.SysLocation));
        Assert.NotNull(v2c?.SysUpTime);

        var v3 = await SystemInfoAsync(SnmpCredentials.CreateDefault() with { Version = SnmpVersion.V3, Username = "v3user",
            AuthProtocol = AuthProtocol.SHA, AuthPassword = "authpass123", PrivProtocol = PrivProtocol.AES, PrivPassword = "privpass123" });
        Assert.Equal(("test-ap", "Ruckus Unleashed test agent"), (v3?.SysName, v3?.SysDescr));
        // The agent answers an unknown user with a report, which is no system info.
        Assert.Null(await SystemInfoAsync(SnmpCredentials.CreateDefault() with { Version = SnmpVersion.V3, Username = "nobody",
            AuthProtocol = AuthProtocol.SHA, AuthPassword = "authpass123", PrivProtocol = PrivProtocol.AES, PrivPassword = "privpass123" }));

        var watch = Stopwatch.StartNew();
        Assert.Null(await SystemInfoAsync(SnmpCredentials.CreateDefault() with { CommunityString = "wrong" }));
        Assert.InRange(watch.ElapsedMilliseconds, 1900, 4000);
    }

    [Fact(Timeout = 60_000)]
    public async Task RuckusProfile_ReadsTheApTableThroughTheTableWalker_KeyedByMac()
    {
        var settings = await SettingsAsync(SnmpCredentials.CreateDefault());
        var info = await new SnmpScanner(settings, NullLogger<SnmpScanner>.Instance).GetSystemInfoAsync(Agent);
        var registry = new SnmpProfileRegistry(
            [new RuckusUnleashedProfile(new SnmpTableWalker(settings, NullLogger<SnmpTableWalker>.Instance), NullLogger<RuckusUnleashedProfile>.Instance)],
            NullLogger<SnmpProfileRegistry>.Instance);

        // Over v1 the "ruckus" community sees only the Ruckus tree, so the AP table's last column
        // ends at the end of the agent's view, which v1 answers with an error status.
        foreach (var credentials in new[] { SnmpCredentials.CreateDefault(), SnmpCredentials.CreateDefault() with { Version = SnmpVersion.V1, CommunityString = "ruckus" } })
        {
            await settings.SaveCredentialsAsync(credentials);
            var data = await registry.GetExtendedDataAsync(Agent, info!);

            Assert.Equal(["00:03:7F:F0:0D:26", "00:03:7F:F0:0D:27"], data!.MemberDevices.Keys.Order());
            var hall = data.MemberDevices["00:03:7F:F0:0D:27"];
            Assert.Equal(("Hall AP", "R650", "Connected", "Member", "1d 1h 0m"), (hall.DeviceName, hall.Model, hall.Status, hall.Role, hall.Uptime));
            // The AP's own row, found by its system MAC (served as raw octets), names the device.
            Assert.Equal(("Office AP", "R750", "Master", "921900000001", "200.15.6.12"), (data.DeviceName, data.Model, data.Role, data.SerialNumber, data.FirmwareVersion));
        }
    }

    [Fact]
    public async Task SwitchPortMapper_MapsADevicesMacToThePortNameOfItsFdbEntry_AndSavesIt()
    {
        var settings = await SettingsAsync(SnmpCredentials.CreateDefault());
        var repository = new SwitchPortMappingRepository(await TestDatabase.GetAsync(), NullLogger<SwitchPortMappingRepository>.Instance);
        var mapper = new SwitchPortMapper(new SnmpScanner(settings, NullLogger<SnmpScanner>.Instance), settings,
            new SnmpTableWalker(settings, NullLogger<SnmpTableWalker>.Instance), repository, NullLogger<SwitchPortMapper>.Instance);

        // The switch also learnt 02:5e:00:00:04:63 (not a device); 02:5e:00:00:04:08 is a device it never saw.
        var mappings = await mapper.DiscoverMappingsAsync([Agent], [new Device { MacAddress = "02-5E-00-00-04-07" }, new Device { MacAddress = "02:5e:00:00:04:08" }]);

        var mapping = Assert.Single(mappings);
        Assert.Equal(("02-5E-00-00-04-07", Agent, "test-ap", 7, "Gi1/0/7"), (mapping.DeviceMacAddress, mapping.SwitchIpAddress, mapping.SwitchName, mapping.PortIndex, mapping.PortName));
        Assert.Equal("Gi1/0/7", (await repository.GetByMacAsync("02-5E-00-00-04-07"))?.PortName);
    }
}
