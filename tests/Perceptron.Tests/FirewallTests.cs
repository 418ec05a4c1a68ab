using Microsoft.Extensions.Logging.Abstractions;
using Perceptron.Models;
using Perceptron.Models.Firewall;
using Perceptron.Services.Credentials;
using Perceptron.Services.Data;
using Perceptron.Services.Discovery;
using Perceptron.Services.Firewall;

namespace Perceptron.Tests;

/// <summary>
/// The firewall jobs against stubs/SonicWallServer. The program talks to one firewall, the first FirewallSettings row,
/// so the tests that save it share a collection.
/// </summary>
[Collection("Settings")]
public sealed class FirewallTests : IDisposable
{
    private const string Data = """
        {"users": [{"name": "admin", "password": "s3cret"}],
         "scopes": [{"id": 1, "interface": "X0", "rangeStart": "10.9.0.100", "rangeEnd": "10.9.0.199", "gateway": "10.9.0.1", "subnetMask": "255.255.255.0", "enabled": true}],
         "reservations": [{"id": 2, "interface": "X0", "name": "printer", "ipAddress": "10.9.0.20", "macAddress": "00:11:22:33:44:55", "enabled": true}],
         "leases": [{"ipAddress": "10.9.0.101", "ethernetAddress": "00:11:22:aa:bb:01", "hostname": "living-room-tv", "type": "Dynamic", "leaseExpires": "2026-03-06 09:15:29"}]}
        """;

    private readonly string _dataFile = Path.GetTempFileName();
    private readonly StubServer _server;

    public FirewallTests()
    {
        File.WriteAllText(_dataFile, Data);
        _server = new StubServer("SonicWallServer", "https", "--data", _dataFile);
    }

    public void Dispose()
    {
        _server.Dispose();
        File.Delete(_dataFile);
    }

    [Fact]
    public async Task Settings_SavedCredentialsConnect_AndAWrongPasswordFailsWithTheClientsMessage()
    {
        var (manager, result) = await ConnectAsync("s3cret");
        Assert.True(result.Success);
        Assert.True(manager.IsConnected);

        (manager, result) = await ConnectAsync("wrong");
        Assert.Equal((false, "Connection failed: Authentication failed - no session ID in response"), result);
        Assert.False(manager.IsConnected);
    }

    [Fact]
    public async Task Reservations_AreRead_Created_FoundByMac_AndEdited()
    {
        var (manager, _) = await ConnectAsync("s3cret");
        var printer = manager.FindReservationByMac("00-11-22-33-44-55");
        Assert.Equal(("2", "printer", "10.9.0.20", "X0"), (printer?.Id, printer?.Name, printer?.IpAddress, printer?.ScopeId));

        var scope = (await manager.GetScopesAsync()).First();
        Assert.Equal(("X0", "10.9.0.100", "10.9.0.199", "255.255.255.0"), (scope.Id, scope.RangeStart, scope.RangeEnd, scope.SubnetMask));

        // A MAC written with dashes reaches the firewall in its colon form.
        var created = await manager.CreateReservationAsync(scope.Id, "AA-BB-CC-00-00-07", "10.9.0.30", "nas");
        await manager.RefreshReservationsAsync();
        Assert.Equal("3", manager.FindReservationByMac("aa:bb:cc:00:00:07")?.Id);

        // As the network window edits one: the new name and IP, the rest taken from the reservation.
        await manager.UpdateReservationAsync(new DhcpReservation
        {
            Id = created.Id, ScopeId = created.ScopeId, MacAddress = created.MacAddress, Name = "nas-2", IpAddress = "10.9.0.31", IsEnabled = created.IsEnabled,
        });
        await manager.RefreshReservationsAsync();
        var stored = manager.FindReservationByMac("AA:BB:CC:00:00:07");
        Assert.Equal(("3", "nas-2", "10.9.0.31"), (stored?.Id, stored?.Name, stored?.IpAddress));

        // The printer's address is refused by the firewall, so the edit fails and the reservation keeps its values.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.UpdateReservationAsync(new DhcpReservation
        {
            Id = stored!.Id, ScopeId = stored.ScopeId, MacAddress = stored.MacAddress, Name = "nas-3", IpAddress = "10.9.0.20", IsEnabled = stored.IsEnabled,
        }));
    }

    [Fact]
    public async Task DhcpHostnameEnricher_NamesDevicesAfterTheirLease()
    {
        var enricher = new DhcpHostnameEnricher((await ConnectAsync("s3cret")).Manager, NullLogger<DhcpHostnameEnricher>.Instance);
        var byIp = new Device { IpAddress = "10.9.0.101" };
        var byMac = new Device { IpAddress = "10.9.0.240", MacAddress = "00-11-22-AA-BB-01", DnsName = "tv.lan" };

        // EnrichDevicesAsync sets the names through the UI dispatcher, which runs no loop here; EnrichDevice reads the
        // same lease maps.
        Assert.True(await enricher.FetchLeasesAsync());
        enricher.EnrichDevice(byIp);
        enricher.EnrichDevice(byMac);

        Assert.Equal(("living-room-tv", "living-room-tv"), (byIp.DnsName, byIp.DeviceName));
        Assert.Equal(("tv.lan", "living-room-tv"), (byMac.DnsName, byMac.DeviceName));
    }

    // As the settings screens save and test: the first firewall, enabled, at https:// and the address typed, then the
    // credentials, then a connect.
    private async Task<(FirewallIntegrationManager Manager, (bool Success, string Message) Result)> ConnectAsync(string password)
    {
        var db = await TestDatabase.GetAsync();
        var service = new FirewallSettingsService(
            new FirewallSettingsRepository(db, NullLogger<FirewallSettingsRepository>.Instance),
            new LinuxCredentialStore(db, NullLogger<LinuxCredentialStore>.Instance),
            NullLogger<FirewallSettingsService>.Instance,
            NullLoggerFactory.Instance);
        var settings = await service.GetPrimaryAsync() ?? new FirewallSettings { Name = "Default" };
        (settings.IsEnabled, settings.FirewallType, settings.VerifySsl) = (true, FirewallType.SonicWall6x, false);
        settings.BaseUrl = "https://" + $"127.0.0.1:{_server.Port}";
        settings = await service.SaveAsync(settings);
        await service.SaveCredentialsAsync(settings.Id, "admin", password);

        var manager = new FirewallIntegrationManager(service, NullLogger<FirewallIntegrationManager>.Instance);
        return (manager, await manager.ConnectAsync());
    }
}
