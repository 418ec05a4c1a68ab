/*
 * Drives the post-scan enrichers against loopback TCP stubs and checks the fields they write onto
 * Device objects. Serve starts a listener whose background loop answers each connection with a
 * canned reply, which Page builds as an HTTP response. OpenPort turns the listener's port into the
 * OpenPorts JSON a device carries, so the enricher finds the stub. EnricherAsync assembles the
 * full PostDiscoveryEnricher over the shared test database, and SnmpSettingsAsync chooses whether
 * SNMP and switch port discovery are on. The last three tests call the name scorer, classifier and
 * URL validator directly.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Logging.Abstractions;
using Perceptron.Models;
using Perceptron.Services.Credentials;
using Perceptron.Services.Data;
using Perceptron.Services.Discovery;
using Perceptron.Services.Firewall;
using Perceptron.Services.OvrC;
using Perceptron.Services.SNMP;
using Perceptron.Services.SNMP.Profiles;

namespace Perceptron.Tests;

/// <summary>
/// Enrichment after a scan, against small servers on 127.0.0.1 and the snmpd of SnmpdFixture. The enrichment writes
/// to devices through Avalonia's UI dispatcher, so those tests run on the headless one ([AvaloniaFact]).
/// </summary>
[Collection("Settings")]
public class EnrichmentTests : IClassFixture<SnmpdFixture>
{
    private const string Local = "127.0.0.1";

    // SDDP is asked over multicast: only inside the namespaces of tests/run.sh.
    private static string TestHost => Environment.GetEnvironmentVariable("PERCEPTRON_TEST_HOST")
        ?? throw new InvalidOperationException("Enrichment tests need the test host: run them with `bash tests/run.sh`");

    /// <summary>A TCP server on 127.0.0.1 answering each connection with answer(request line); one that speaks first (SSH) reads nothing.</summary>
    private static TcpListener Serve(Func<string, string> answer, bool speaksFirst = false, int port = 0)
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint; the
        // tests that pass a fixed port need the stub on exactly that port.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        // The loop serves one connection at a time for the listener's lifetime. Once the test's
        // using scope disposes the listener, the pending accept fails and the task ends.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                var reader = new StreamReader(stream);
                // A speaks-first server sends its greeting without waiting, so nothing is read and
                // answer receives an empty request line.
                var request = speaksFirst ? "" : await reader.ReadLineAsync() ?? "";
                // Reads and discards lines up to the blank line that ends the request headers. End
                // of stream also reads as empty, so a client that closes early does not leave the
                // loop waiting.
                for (var line = request; line.Length > 0; line = await reader.ReadLineAsync() ?? "") { }
                // The reply is sent as ASCII, and disposing the client at the end of the iteration
                // closes the connection, which ends the response alongside the Connection: close
                // header.
                await stream.WriteAsync(Encoding.ASCII.GetBytes(answer(request)));
            }
        });
        return listener;
    }

    /// <summary>
    /// Content-Length counts characters, which matches the bytes sent only because the bodies are
    /// ASCII.
    /// </summary>
    private static string Page(string body, string status = "200 OK", string headers = "") =>
        $"HTTP/1.1 {status}\r\n{headers}Content-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}";

    /// <summary>
    /// Gives the device one open-port entry carrying the stub's real port, for example
    /// [{"Port":40123,"ServiceName":"HTTP"}] for a listener that got port 40123.
    /// </summary>
    private static string OpenPort(TcpListener listener, string service) =>
        $$"""[{"Port":{{((IPEndPoint)listener.LocalEndpoint).Port}},"ServiceName":"{{service}}"}]""";

    /// <summary>
    /// Both SNMP switches follow the one flag and are set on this instance only, which is then
    /// handed to the enricher; the default profile is saved as CreateDefault makes it.
    /// </summary>
    private static async Task<SnmpSettingsService> SnmpSettingsAsync(bool on)
    {
        var db = await TestDatabase.GetAsync();
        var settings = new SnmpSettingsService(new SnmpCredentialsRepository(db, NullLogger<SnmpCredentialsRepository>.Instance),
            new SnmpSettingsRepository(db, NullLogger<SnmpSettingsRepository>.Instance), NullLogger<SnmpSettingsService>.Instance);
        await settings.LoadAsync();
        settings.IsSnmpEnabled = settings.AutoDiscoverSwitchPorts = on;
        await settings.SaveCredentialsAsync(SnmpCredentials.CreateDefault());
        return settings;
    }

    // Joined as Program.cs joins them; OvrC and the firewall are not set up here, so their steps find nothing to do.
    private static async Task<PostDiscoveryEnricher> EnricherAsync(SnmpSettingsService snmp)
    {
        // Reading TestHost first throws with the run.sh hint when the variable is missing, before
        // any service is built.
        _ = TestHost;
        var db = await TestDatabase.GetAsync();
        var credentials = new LinuxCredentialStore(db, NullLogger<LinuxCredentialStore>.Instance);
        var ovrcSettings = new OvrCSettingsService(new OvrCSettingsRepository(db, NullLogger<OvrCSettingsRepository>.Instance), credentials, NullLogger<OvrCSettingsService>.Instance);
        var ovrcAuth = new OvrCAuthService(ovrcSettings, new HttpClient(), NullLogger<OvrCAuthService>.Instance);
        var ovrc = new OvrCIntegrationManager(ovrcSettings, ovrcAuth,
            new OvrCDeviceService(ovrcSettings, ovrcAuth, new HttpClient(), NullLogger<OvrCDeviceService>.Instance),
            new OvrCOutletService(ovrcSettings, ovrcAuth, new HttpClient(), NullLogger<OvrCOutletService>.Instance), NullLogger<OvrCIntegrationManager>.Instance);
        var firewall = new FirewallIntegrationManager(new FirewallSettingsService(new FirewallSettingsRepository(db, NullLogger<FirewallSettingsRepository>.Instance),
            credentials, NullLogger<FirewallSettingsService>.Instance, NullLoggerFactory.Instance), NullLogger<FirewallIntegrationManager>.Instance);
        var snmpScanner = new SnmpScanner(snmp, NullLogger<SnmpScanner>.Instance);
        var walker = new SnmpTableWalker(snmp, NullLogger<SnmpTableWalker>.Instance);
        // The profile registry holds a single profile. The scanner and table walker are shared by
        // that profile and the switch port mapper, all over the same SNMP settings instance.
        return new PostDiscoveryEnricher(new NameScoringService(), new BannerGrabber(NullLogger<BannerGrabber>.Instance),
            new SmbScanner(NullLogger<SmbScanner>.Instance), snmpScanner, snmp,
            new SnmpProfileRegistry([new RuckusUnleashedProfile(walker, NullLogger<RuckusUnleashedProfile>.Instance)], NullLogger<SnmpProfileRegistry>.Instance),
            new SwitchPortMapper(snmpScanner, snmp, walker, new SwitchPortMappingRepository(db, NullLogger<SwitchPortMappingRepository>.Instance), NullLogger<SwitchPortMapper>.Instance),
            new SddpScanner(NullLogger<SddpScanner>.Instance), new OvrCEnricher(ovrc, NullLogger<OvrCEnricher>.Instance),
            new TeslaWallConnectorEnricher(NullLogger<TeslaWallConnectorEnricher>.Instance), new SenseEnergyMonitorEnricher(NullLogger<SenseEnergyMonitorEnricher>.Instance),
            new DhcpHostnameEnricher(firewall, NullLogger<DhcpHostnameEnricher>.Instance), new DeviceClassifier(),
            new ScanPerformanceLogger(NullLogger<ScanPerformanceLogger>.Instance), NullLogger<PostDiscoveryEnricher>.Instance);
    }

    [AvaloniaFact]
    public async Task EnrichAll_GivesAWebServerAndAnSshHostTheirBanners_Os_NameAndType()
    {
        using var web = Serve(_ => Page("<html><head><title>Intranet</title></head></html>", headers: "Server: Microsoft-IIS/10.0\r\n"));
        // Both devices share the loopback address, so each reaches its own stub through the port
        // in its OpenPorts; the SSH stub is bound to port 22.
        using var ssh = Serve(_ => "SSH-2.0-OpenSSH_9.2p1 Debian-2+deb12u3\r\n", speaksFirst: true, port: 22);
        // DeviceName is only the IP, so name scoring may replace it, and the expected result is
        // the DNS name.
        var pc = new Device { IpAddress = Local, DeviceName = Local, DnsName = "office-pc.lan", OpenPorts = OpenPort(web, "HTTP"),
            Properties = """{"model":"OptiPlex 7090"}""" };
        var server = new Device { IpAddress = Local, MdnsName = "B827EB0A0B0C", DnsName = "files.lan", OpenPorts = OpenPort(ssh, "SSH") };

        // Runs the whole enrichment on both devices with SNMP and switch port discovery off.
        await (await EnricherAsync(await SnmpSettingsAsync(false))).EnrichAllAsync([pc, server]);

        // ServiceBanners holds a JSON list. The web page gives exactly one entry, with the page
        // title as its banner and the product and version split from the Server header.
        var banner = Assert.Single(JsonSerializer.Deserialize<List<ServiceBanner>>(pc.ServiceBanners)!);
        Assert.Equal(("Intranet", "Microsoft-IIS/10.0", "Microsoft-IIS", "10.0"), (banner.Banner, banner.ServerHeader, banner.ProductName, banner.Version));
        // Expected here: the OS, a name taken from DnsName, the type, and the model copied from
        // the "model" key of Properties.
        Assert.Equal(("Windows", "office-pc.lan", "Computer", "OptiPlex 7090"), (pc.DetectedOS, pc.DeviceName, pc.DeviceType, pc.Model));
        banner = Assert.Single(JsonSerializer.Deserialize<List<ServiceBanner>>(server.ServiceBanners)!);
        // The greeting line is the banner, and product and version come from the text between
        // SSH-2.0- and the first space, split at the underscore.
        Assert.Equal(("SSH-2.0-OpenSSH_9.2p1 Debian-2+deb12u3", "OpenSSH", "9.2p1"), (banner.Banner, banner.ProductName, banner.Version));
        // The MAC-like mDNS name is no name.
        Assert.Equal(("Linux (Debian)", "files.lan", "Server"), (server.DetectedOS, server.DeviceName, server.DeviceType));
    }

    [AvaloniaFact]
    public async Task EnrichAll_WithSwitchPortDiscoveryOn_GivesTheDeviceBehindTheSwitchItsPort()
    {
        // The snmpd at 127.0.0.1 learnt 02:5e:00:00:04:07 on Gi1/0/7; its own MAC is in no FDB entry.
        var snmpSwitch = new Device { IpAddress = Local, MacAddress = "00:03:7F:F0:0D:26" };
        // The device behind the switch gets the test host's address, not the loopback, so only its
        // MAC ties it to the forwarding entry the agent reports.
        var behind = new Device { IpAddress = TestHost, MacAddress = "02:5E:00:00:04:07" };

        await (await EnricherAsync(await SnmpSettingsAsync(true))).EnrichAllAsync([snmpSwitch, behind]);

        // The display joins a label for the switch and the interface name with a colon, while the
        // stored SwitchPort JSON names the switch by its IP.
        Assert.Equal("test-ap:Gi1/0/7", behind.SwitchPortDisplay);
        Assert.Equal(Local, JsonSerializer.Deserialize<SwitchPortInfo>(behind.SwitchPort)!.SwitchIp);
        // The switch's own MAC is in no forwarding entry, so it gets no port and SwitchPort stays
        // empty.
        Assert.Empty(snmpSwitch.SwitchPort);
        // The Ruckus profile's model goes before the first word of sysDescr ("Ruckus Unleashed test agent").
        Assert.Equal("R750", snmpSwitch.Model);
    }

    [AvaloniaFact]
    public async Task Tesla_TheWallConnectorsApiGivesModelFirmwareSerialAndType()
    {
        // Answers by path, which is the second word of the request line, and any other path gets a
        // 404. The charger lists no open ports, so the stub sits on port 80.
        using var api = Serve(request => request.Split(' ')[1] switch
        {
            "/api/1/version" => Page("""{"firmware_version":"24.28.3","part_number":"1529455-02-D","serial_number":"PGT22123456789"}"""),
            "/api/1/vitals" => Page("""{"vehicle_connected":true,"grid_v":241.5}"""),
            _ => Page("", "404 Not Found")
        }, port: 80);
        var charger = new Device { IpAddress = Local, MacAddress = "98:ED:5C:12:34:56" };

        // Called on its own, outside EnrichAllAsync, so only the version and vitals replies feed
        // the result.
        await new TeslaWallConnectorEnricher(NullLogger<TeslaWallConnectorEnricher>.Instance).EnrichDeviceAsync(charger);

        // The name ends with the last six characters of the serial, 456789 from PGT22123456789,
        // and the model wraps the part number in brackets.
        Assert.Equal(("Wall Connector (1529455-02-D)", "24.28.3", "PGT22123456789", "EV Charger", "Tesla Wall Connector (456789)"),
            (charger.Model, charger.FirmwareVersion, charger.SerialNumber, charger.DeviceType, charger.DeviceName));
        // The vitals reply is kept in RawDiscoveryData, where grid_v appears under the name
        // GridVoltage.
        Assert.Contains("\"GridVoltage\":241.5", charger.RawDiscoveryData);
    }

    [Fact]
    public void NameScoring_DropsAddressesAndHardwareIds_AndKeepsTheSourceTheUserChose()
    {
        var scoring = new NameScoringService();
        // Every source except UPnP and DNS holds an address or a hardware identifier, so only
        // those two remain as candidates, with UPnP ranked first.
        var device = new Device { DeviceName = "10.0.0.9", MdnsName = "RINCON_B8E93712345601400", UpnpName = "Kitchen Speaker", DnsName = "sonos-kitchen.lan", SmbName = "0123456789AB" };

        Assert.Equal(["Kitchen Speaker", "sonos-kitchen.lan"], scoring.ScoreNames(device).Select(c => c.Name));
        scoring.ApplyNameScoring(device);
        Assert.Equal("Kitchen Speaker", device.DeviceName);

        // A chosen source overrides the ranking. With DNS selected, the DNS name wins, and the
        // candidate list saved in NameCandidates marks that source as selected.
        device.SelectedNameSource = "DNS";
        scoring.ApplyNameScoring(device);
        Assert.Equal("sonos-kitchen.lan", device.DeviceName);
        Assert.Equal("DNS", JsonSerializer.Deserialize<List<NameCandidate>>(device.NameCandidates)!.Single(c => c.IsSelected).Source);
    }

    [Fact]
    public void Classifier_KeepsATypeAnEnricherSet_AndRevisesItsOwn()
    {
        var classifier = new DeviceClassifier();
        const string ssh = """[{"Port":22,"ServiceName":"SSH"}]""";
        // The monitor's type is set before classification, as an enricher would set it, while SSH
        // alone gives the host Server.
        var monitor = new Device { DeviceType = "Energy Monitor", OpenPorts = ssh };
        var host = new Device { OpenPorts = ssh };

        classifier.ApplyClassification(monitor);
        classifier.ApplyClassification(host);
        Assert.Equal(("Energy Monitor", "Server", 50), (monitor.DeviceType, host.DeviceType, host.ClassificationConfidence));

        // Once an OS is known, the classifier changes the type it set itself, here from Server at
        // 50 to Computer at 70.
        host.DetectedOS = "Windows";
        classifier.ApplyClassification(host);
        Assert.Equal(("Computer", 70), (host.DeviceType, host.ClassificationConfidence));
    }

    [Fact]
    public async Task UrlValidation_RejectsErrorAndDefaultPages_AndKeepsResultsUntilClearedForTheIp()
    {
        // The stub looks the request path up in this dictionary on every request, so changing an
        // entry changes what the server sends from then on.
        var pages = new Dictionary<string, string>
        {
            ["/"] = Page("<title>Printer Status</title>"),
            ["/missing"] = Page("<title>404 Not Found</title>", "404 Not Found"),
            ["/default"] = Page("<title>Welcome to nginx!</title>")
        };
        using var web = Serve(request => pages[request.Split(' ')[1]]);
        var root = $"http://{Local}:{((IPEndPoint)web.LocalEndpoint).Port}";
        var validation = new UrlValidationService(NullLogger<UrlValidationService>.Instance);

        // Only the root is kept. The missing page fails on its 404 status, and the default page
        // fails on its title even though it answers 200.
        Assert.Equal([root + "/"], await validation.ValidateUrlsAsync([root + "/", root + "/missing", root + "/default"]));

        pages["/"] = pages["/missing"];
        // Still true even though the page now answers 404, because the earlier result for this URL
        // is kept.
        Assert.True(await validation.IsValidWebPageAsync(root + "/"));
        // Clearing by IP drops the kept results for that host, so the next check fetches the page
        // again and sees the 404.
        validation.ClearCacheForIp(Local);
        Assert.False(await validation.IsValidWebPageAsync(root + "/"));
    }
}
