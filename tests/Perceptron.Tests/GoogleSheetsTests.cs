using System.Web;
using Microsoft.Extensions.Logging.Abstractions;
using Perceptron.Models.Documentation;
using Perceptron.Services.Credentials;
using Perceptron.Services.Data;
using Perceptron.Services.Documentation;
using Perceptron.Services.Documentation.GoogleDrive;
using Perceptron.Services.Documentation.GoogleSheets;

namespace Perceptron.Tests;

/// <summary>
/// Documentation in Google Sheets against stubs/GoogleServer. The services read the stand-in's address from the
/// environment once, and the sign-in is stored in one place: all Google tests (these and NetworkManagementTests)
/// share the "Settings" collection and its one server.
/// </summary>
[Collection("Settings")]
public class GoogleSheetsTests
{
    private const string Data = """
        {"files": [
          {"id": "net", "name": "Network", "parents": ["root"], "modifiedTime": "2026-01-01T00:00:00Z"},
          {"id": "archive", "name": "Archive", "parents": ["net"], "modifiedTime": "2026-01-01T00:00:00Z"},
          {"id": "lab", "name": "Lab Devices", "parents": ["net"], "modifiedTime": "2026-01-03T00:00:00Z", "tabs": {
            "Devices": [["Device Name", "MAC", "IP Address", "Room", "Notes"], ["Switch", "00-11-22-33-44-01", "10.9.0.1"],
                        ["AP", "0011.2233.4402", "10.9.0.2", "Lobby"], ["NAS", "00:11:22:33:44:03", "10.9.0.3"], ["TV", "00:11:22:33:44:04"]],
            "Retired": []}},
          {"id": "budget", "name": "Budget", "parents": ["root"], "modifiedTime": "2026-01-02T00:00:00Z", "tabs": {"Sheet1": []}},
          {"id": "rack", "name": "Rack", "parents": ["root"], "modifiedTime": "2026-01-02T00:00:00Z", "tabs": {
            "Inventory": [["Device Name", "MAC", "IP Address", "Room", "Notes"], ["Core switch", "00-11-22-33-55-01", "10.8.0.1", "Rack A"], [],
                          ["AP lobby", "0011.2233.5502", "10.8.0.2", "Lobby", "ceiling"], ["", "", "10.8.0.3", "Spare port"]]}}
        ]}
        """;

    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public sealed class GoogleServer : IDisposable
    {
        private readonly StubServer _server;

        public GoogleServer()
        {
            var home = Path.Combine(Path.GetTempPath(), $"perceptron-google-{Environment.ProcessId}");
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(home, "google.json"), Data);
            _server = new StubServer("GoogleServer", "http", "--data", Path.Combine(home, "google.json"));
            foreach (var host in new[] { "OAUTH", "SHEETS", "DRIVE" })
                Environment.SetEnvironmentVariable($"PERCEPTRON_GOOGLE_{host}_URL", _server.BaseUrl);
            Environment.SetEnvironmentVariable("PERCEPTRON_GOOGLE_CLIENT_ID", "perceptron-tests");

            // The "browser" of the settings panel's sign-in: it follows the redirects back to the loopback listener.
            var browser = Path.Combine(home, "xdg-open");
            File.WriteAllText(browser, "#!/bin/sh\nexec curl -sfL -o /dev/null \"$1\"\n");
            File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", home + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public void Dispose() => _server.Dispose();
    }

    internal record Services(DocumentationIntegrationManager Manager, GoogleSheetsAuthService Auth, GoogleDriveService Drive, DocumentationSettingsService Settings);

    /// <summary>
    /// The documentation services as Program.cs joins them, started as at program start.
    /// </summary>
    internal static async Task<Services> StartAsync(bool signIn = true)
    {
        var db = await TestDatabase.GetAsync();
        var http = new HttpClient();
        var settings = new DocumentationSettingsService(new DocumentationSettingsRepository(db, NullLogger<DocumentationSettingsRepository>.Instance),
            new SheetProfileRepository(db, NullLogger<SheetProfileRepository>.Instance), new LinuxCredentialStore(db, NullLogger<LinuxCredentialStore>.Instance),
            NullLogger<DocumentationSettingsService>.Instance);
        var auth = new GoogleSheetsAuthService(settings, http, NullLogger<GoogleSheetsAuthService>.Instance);
        var manager = new DocumentationIntegrationManager(settings, auth, new GoogleSheetsProvider(auth, http, NullLogger<GoogleSheetsProvider>.Instance),
            NullLogger<DocumentationIntegrationManager>.Instance);
        await manager.InitializeAsync();
        if (signIn)
            await SignInAsync(manager);
        return new Services(manager, auth, new GoogleDriveService(auth, http, NullLogger<GoogleDriveService>.Instance), settings);
    }

    /// <summary>
    /// The manual path: open the authorization URL, take the code from where the browser is sent back, hand it in.
    /// </summary>
    private static async Task SignInAsync(DocumentationIntegrationManager manager)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var back = (await browser.GetAsync(await manager.StartAuthenticationAsync())).Headers.Location!;
        Assert.True(await manager.CompleteAuthenticationAsync(HttpUtility.ParseQueryString(back.Query)["code"]!));
    }

    [Fact]
    public async Task SignIn_ManualAndFromTheSettingsPanel_TheManagerFollows_AndSignOutRevokes()
    {
        var first = await StartAsync();
        Assert.True(first.Manager.IsAuthenticated);

        // The settings panel talks to the sign-in service directly.
        await first.Auth.SignOutAsync();
        Assert.False(first.Manager.IsAuthenticated);
        Assert.True(await first.Auth.AuthenticateAsync());
        Assert.True(first.Manager.IsAuthenticated);

        // The next start finds the stored sign-in and gets its access token with the refresh token.
        var next = await StartAsync(signIn: false);
        Assert.True(next.Manager.IsAuthenticated);
        Assert.NotEmpty(await next.Drive.SearchSheetsAsync("lab"));

        await next.Manager.SignOutAsync();
        Assert.False(next.Manager.IsAuthenticated);
        Assert.False(await next.Auth.HasValidTokenAsync());
        // The revoked sign-in ends the access token the first start still holds.
        await Assert.ThrowsAsync<HttpRequestException>(() => first.Drive.SearchSheetsAsync("lab"));
    }

    [Fact]
    public async Task Drive_SearchFindsASheetByPartOfItsName_AndAFolderListsFoldersThenSheets()
    {
        var drive = (await StartAsync()).Drive;

        var found = Assert.Single(await drive.SearchSheetsAsync("DEVICES"));
        Assert.Equal(("lab", "Lab Devices", "net"), (found.Id, found.Name, found.ParentId));

        Assert.Equal(["Archive", "Lab Devices"], (await drive.ListFolderAsync("net")).Select(f => f.Name));
        Assert.Equal(["Network", "Budget", "Rack"], (await drive.ListFolderAsync()).Select(f => f.Name));
    }

    [Fact]
    public async Task SheetConfiguration_ReadsTitleTabsHeaderAndPreview_AndDetectsTheColumns()
    {
        var drive = (await StartAsync()).Drive;

        Assert.Equal("Lab Devices", await drive.GetSpreadsheetTitleAsync("lab"));
        Assert.Equal(["Devices", "Retired"], (await drive.GetSpreadsheetTabsAsync("lab")).Select(t => t.Title));
        var headers = await drive.GetHeaderRowAsync("lab", "Devices");
        var preview = await drive.GetDataRowsAsync("lab", "Devices", 2, 3);
        Assert.Equal([["Switch", "00-11-22-33-44-01", "10.9.0.1"], ["AP", "0011.2233.4402", "10.9.0.2", "Lobby"], ["NAS", "00:11:22:33:44:03", "10.9.0.3"]], preview);

        var mapping = new ColumnMappingDetector().DetectMappings(headers);
        Assert.Equal((0, 1, 2, 3, 4, -1, 100), (mapping.NameColumn, mapping.MacAddressColumn, mapping.IpAddressColumn,
            mapping.LocationColumn, mapping.NotesColumn, mapping.DeviceTypeColumn, mapping.ConfidenceScore));
        // "Description" and "MAC Address" hold "ip" and "address", but the IP column is the one named so.
        mapping = new ColumnMappingDetector().DetectMappings(["Description", "MAC Address", "IP Address"]);
        Assert.Equal((0, 1, 2), (mapping.NameColumn, mapping.MacAddressColumn, mapping.IpAddressColumn));
    }

    [Fact]
    public async Task DocumentedDevices_ReadThroughTheSubnetsProfile_AddedAndUpdatedRowsAreReadBack()
    {
        var program = await StartAsync();
        var profile = new SheetProfile { Name = "Rack", SubnetCidr = "10.8.0.0/24", SpreadsheetId = "rack", TabName = "Inventory" };
        new ColumnMappingDetector().DetectMappings(await program.Drive.GetHeaderRowAsync("rack", "Inventory")).ApplyTo(profile);
        await program.Settings.SaveProfileAsync(profile);

        await program.Manager.RefreshDevicesAsync();
        Assert.Equal([("Core switch", "00:11:22:33:55:01", 2), ("AP lobby", "00:11:22:33:55:02", 4)],
            program.Manager.GetCachedDevices().Select(d => (d.Name, d.MacAddress, d.RowNumber)));

        await program.Manager.AddDeviceAsync(new DocumentedDevice { Name = "Printer", MacAddress = "00:11:22:33:55:06", IpAddress = "10.8.0.6", Location = "Office" });
        var core = program.Manager.FindDeviceByMac("00-11-22-33-55-01")!;
        core.IpAddress = "10.8.0.10";
        core.Notes = "moved";
        await program.Manager.UpdateDeviceAsync(core);

        await program.Manager.RefreshDevicesAsync();
        var devices = program.Manager.GetCachedDevices();
        Assert.Equal([("Core switch", "10.8.0.10", "Rack A", "moved", 2), ("AP lobby", "10.8.0.2", "Lobby", "ceiling", 4), ("Printer", "10.8.0.6", "Office", null, 6)],
            devices.Select(d => (d.Name, d.IpAddress, d.Location, d.Notes, d.RowNumber)));
        Assert.NotNull((await program.Settings.GetPrimaryProfileAsync())!.LastSynced);
        // Documentation reads the first profile, so other tests find the table as it was.
        await program.Settings.DeleteProfileAsync(profile.Id);
    }
}

/// <summary>
/// The tests that save the program's single settings (firewall, Google sign-in, sheet profiles) run one at a time,
/// with one Google stand-in for the run: the services read its address once.
/// </summary>
[CollectionDefinition("Settings")]
public class SettingsCollection : ICollectionFixture<GoogleSheetsTests.GoogleServer>;
