/*
 * Tests the OvrC integration against a stub HTTP server seeded from the JSON below, which holds
 * one user, one location and one PDU with three outlets. Each test starts its own stub and builds
 * a manager on the shared test database, pointed at the stub's URL with the integration enabled
 * and credentials saved. It then drives login, outlet switching and config, device rename and
 * lookup, and discovery enrichment, and reads the results back through the same services.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Perceptron.Models;
using Perceptron.Services.Credentials;
using Perceptron.Services.Data;
using Perceptron.Services.Discovery;
using Perceptron.Services.OvrC;

namespace Perceptron.Tests;

// The OvrC settings and credentials are single rows of the shared database, which DataTests also writes.
[Collection("Settings")]
public class OvrCTests
{
    /// <summary>
    /// The asserts below expect a current of 5 to read as 0.5 A, the outlet with state OFF to read
    /// 0 W despite its power of 40, and the device voltage of 120 on each outlet.
    /// </summary>
    private const string Data = """
        {"users":[{"username":"installer@example.com","password":"rack-pass"}],
         "locations":[{"customerId":"loc-1","customerName":"Lake House","timezone":"America/Denver"}],
         "devices":[{"deviceId":"wb-1","name":"Rack WattBox","macAddress":"00:0C:4D:12:34:56","lanAddress":"10.0.0.50",
           "model":"WB-800-IPVM-12","type":"PDU","brand":"WattBox","locationId":"loc-1","voltage":120,
           "outlets":[{"name":"Router","power":12,"current":5},{"name":"Switch","power":30,"current":3},{"name":"NVR","state":"OFF","power":40,"current":4}]}]}
        """;

    private static StubServer StartStub()
    {
        // A GUID in the name keeps concurrent tests from sharing or deleting each other's fixture
        // file.
        var path = Path.Combine(Path.GetTempPath(), $"ovrc-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, Data);
        var stub = new StubServer("OvrCServer", "http", "--data", path);
        // Deleting the file straight after construction relies on the stub having read it while
        // starting.
        File.Delete(path);
        return stub;
    }

    // Joined as Program.cs joins them: each service with an HttpClient of its own.
    private static async Task<OvrCIntegrationManager> CreateManagerAsync(string baseUrl)
    {
        var db = await TestDatabase.GetAsync();
        var repository = new OvrCSettingsRepository(db, NullLogger<OvrCSettingsRepository>.Instance);
        // These values are written before LoadAsync so the settings service picks them up when it
        // loads.
        await repository.SetStringAsync("BaseUrl", baseUrl);
        await repository.SetBoolAsync("IsEnabled", true);
        var settings = new OvrCSettingsService(repository, new LinuxCredentialStore(db, NullLogger<LinuxCredentialStore>.Instance), NullLogger<OvrCSettingsService>.Instance);
        await settings.LoadAsync();
        // Credentials are saved only after LoadAsync, through the service, which stores them in
        // the credential store.
        await settings.SaveCredentialsAsync("installer@example.com", "rack-pass");
        // One auth service is passed to both the device and outlet services, so they share its
        // login.
        var auth = new OvrCAuthService(settings, new HttpClient(), NullLogger<OvrCAuthService>.Instance);
        return new OvrCIntegrationManager(settings, auth,
            new OvrCDeviceService(settings, auth, new HttpClient(), NullLogger<OvrCDeviceService>.Instance),
            new OvrCOutletService(settings, auth, new HttpClient(), NullLogger<OvrCOutletService>.Instance),
            NullLogger<OvrCIntegrationManager>.Instance);
    }

    [Fact]
    public async Task Connect_WithSavedCredentials_AndAWrongPasswordFailsWithTheServiceMessage()
    {
        using var stub = StartStub();
        var manager = await CreateManagerAsync(stub.BaseUrl);

        Assert.True(await manager.ConnectAsync());
        Assert.True(manager.IsConnected);

        // Settings is the same object the auth service reads, so the next test logs in with the
        // changed password.
        await manager.Settings.SaveCredentialsAsync("installer@example.com", "wrong");
        // The expected message carries the HTTP reason and the stub's response body verbatim.
        Assert.Equal((false, "Authentication failed: Unauthorized - {\"message\":\"Invalid username or password\"}"), await manager.TestConnectionAsync());
    }

    [Fact]
    public async Task Outlets_ListWithReadings_SwitchOffAndCycle_AndSaveAllConfig()
    {
        using var stub = StartStub();
        var outlets = (await CreateManagerAsync(stub.BaseUrl)).Outlets;

        var list = await outlets.GetOutletsAsync("wb-1");
        Assert.Equal(["Router", "Switch", "NVR"], list.Select(o => o.Name));
        Assert.Equal((OvrCOutletState.On, 12.0, 0.5, 120.0), (list[0].State, list[0].PowerWatts, list[0].CurrentAmps, list[0].Voltage));
        Assert.Equal((OvrCOutletState.Off, 0.0), (list[2].State, list[2].PowerWatts));

        // Outlets are numbered from 1, so outlet 1 is Router.
        Assert.True(await outlets.TurnOffAsync("wb-1", 1));
        Assert.Equal(OvrCOutletState.Off, (await outlets.GetOutletAsync("wb-1", 1))!.State);
        // The service refuses to switch an outlet already off; that still counts as done.
        Assert.True(await outlets.TurnOffAsync("wb-1", 1));
        // Cycling an outlet that is off leaves it on, as the read-back shows.
        Assert.True(await outlets.CycleAsync("wb-1", 1));
        Assert.Equal(OvrCOutletState.On, (await outlets.GetOutletAsync("wb-1", 1))!.State);

        Assert.True(await outlets.SetAllOutletsConfigAsync("wb-1",
            list.Select(o => (o.OutletNumber, o.Name + " A", OvrCOutletMethod.ResetOnly, 0)).ToList()));
        var saved = await outlets.GetOutletsAsync("wb-1");
        Assert.All(saved, o => Assert.Equal((OvrCOutletMethod.ResetOnly, 1), (o.Method, o.PowerOnDelay)));
        Assert.Equal(["Router A", "Switch A", "NVR A"], saved.Select(o => o.Name));
    }

    [Fact]
    public async Task RenameDevice_IsReadBackByTheMacLookup()
    {
        using var stub = StartStub();
        var devices = (await CreateManagerAsync(stub.BaseUrl)).Devices;

        Assert.True(await devices.RenameDeviceAsync("wb-1", "Lake House PDU"));
        // The lookup MAC uses dashes and lower case while the stub stores colons and upper case,
        // so the match does not depend on separator or case.
        Assert.Equal("Lake House PDU", (await devices.FindDeviceByMacAsync("00-0c-4d-12-34-56"))!.Name);
    }

    [Fact]
    public async Task Enricher_WritesOvrCSectionOnlyOnDevicesOvrCKnows_KeepingOtherSections()
    {
        using var stub = StartStub();
        var enricher = new OvrCEnricher(await CreateManagerAsync(stub.BaseUrl), NullLogger<OvrCEnricher>.Instance);
        // The MAC matches the PDU's apart from case, and the existing snmp section must survive
        // enrichment.
        var known = new Device { IpAddress = "10.0.0.50", MacAddress = "00:0c:4d:12:34:56", RawDiscoveryData = """{"snmp":{"sysName":"wb"}}""" };
        var unknown = new Device { IpAddress = "10.0.0.51", MacAddress = "AA:BB:CC:DD:EE:FF" };

        await enricher.EnrichDevicesAsync([known, unknown]);

        using var raw = JsonDocument.Parse(known.RawDiscoveryData);
        var ovrc = raw.RootElement.GetProperty("ovrc");
        Assert.Equal(("wb-1", "Rack WattBox"), (ovrc.GetProperty("deviceId").GetString(), ovrc.GetProperty("name").GetString()));
        Assert.Equal("wb", raw.RootElement.GetProperty("snmp").GetProperty("sysName").GetString());
        // The device OvrC does not know keeps its RawDiscoveryData unchanged.
        Assert.Equal("", unknown.RawDiscoveryData);
    }
}
