/*
 * Tests the vendor data updaters against a StubServer that serves files from a temp folder: the
 * MAC vendor registry download and reload, the Apple device list import and local lookup, and
 * VendorProfileManager choosing among the Apple, Sonos and Synology profiles. Each download
 * address is taken from an environment variable set before its service is built. InDataHome points
 * XDG_DATA_HOME at the temp folder only while constructors run, so the services keep their files
 * there. The Sonos case uses an HttpListener on port 1400 that answers only the support review
 * page.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Perceptron.Models;
using Perceptron.Services.Data;
using Perceptron.Services.Lookup;
using Perceptron.Services.Lookup.Vendors;

namespace Perceptron.Tests;

/// <summary>
/// The MAC vendor and Apple database updates through the vendor data stand-in, and the choice of vendor profile.
/// </summary>
// The vendor data address and XDG_DATA_HOME are set for the whole process, as SettingsPanelTests sets them.
[Collection("Settings")]
public class LookupTests
{
    [Fact]
    public async Task MacVendorUpdate_DownloadsTheRegistryOnceADayAndTheReloadUsesIt()
    {
        var root = Directory.CreateTempSubdirectory("perceptron-vendordata-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "oui"));
        // The three rows cover the MA-L, MA-M and MA-S registries with assignments of 6, 7 and 9
        // hex digits. They also cover quoted names containing a comma and doubled quotes, so
        // parsing must handle both prefix length and CSV quoting.
        await File.WriteAllTextAsync(Path.Combine(root, "oui", "oui.csv"),
            "Registry,Assignment,Organization Name,Organization Address\n" +
            "MA-L,3C7A8B,\"Lakeside Audio, Inc.\",1 Shore Rd\n" +
            "MA-M,70B3D51,Ridge Controls,2 Hill St\n" +
            "MA-S,8C1F64ABC,\"North \"\"Star\"\" Labs\",3 Pole Ave\n");
        using var server = new StubServer("VendorDataServer", "http", "--root", root);
        using var http = new HttpClient();

        // The first service is built while the address names a file the server does not have, so
        // its check fails. The variable is switched before the working services are built.
        Environment.SetEnvironmentVariable("PERCEPTRON_MAC_VENDOR_URL", $"{server.BaseUrl}/oui/missing.csv");
        // failing uses the same data folder as updates, so the UpdateAvailable result below shows
        // the failed check left no record for today.
        var failing = InDataHome(root, () => new MacVendorUpdateService(http, NullLogger<MacVendorUpdateService>.Instance));
        Environment.SetEnvironmentVariable("PERCEPTRON_MAC_VENDOR_URL", $"{server.BaseUrl}/oui/oui.csv");
        // vendors and updates are built under one data folder, which is how ReloadDatabase later
        // finds the registry that DownloadUpdateAsync wrote.
        var (vendors, updates) = InDataHome(root, () => (new MacVendorService(NullLogger<MacVendorService>.Instance),
            new MacVendorUpdateService(http, NullLogger<MacVendorUpdateService>.Instance)));

        // The embedded table is in use until a download.
        Assert.Equal("Apple, Inc.", vendors.GetVendor("00:03:93:12:34:56"));
        // A failed check does not count as today's check.
        Assert.Equal(UpdateCheckResult.CheckFailed, await failing.CheckForUpdatesAsync());
        Assert.Equal(UpdateCheckResult.UpdateAvailable, await updates.CheckForUpdatesAsync());
        var download = await updates.DownloadUpdateAsync();
        Assert.True(download.Success, download.Error);
        Assert.Equal(3, download.RecordCount);

        vendors.ReloadDatabase();
        // The lookups use colon, dash and bare forms and hit 24-, 28- and 36-bit prefixes: 3C7A8B,
        // 70B3D51 and 8C1F64ABC.
        Assert.Equal("Lakeside Audio, Inc.", vendors.GetVendor("3C:7A:8B:01:02:03"));
        Assert.Equal("Ridge Controls", vendors.GetVendor("70-B3-D5-1F-00-01"));
        Assert.Equal("North \"Star\" Labs", vendors.GetVendor("8C1F64ABC001"));

        // A second check on the same day is skipped unless forced. When forced, it reports
        // UpToDate because nothing on the server changed since the download.
        Assert.Equal(UpdateCheckResult.AlreadyCheckedToday, await updates.CheckForUpdatesAsync());
        Assert.Equal(UpdateCheckResult.UpToDate, await updates.CheckForUpdatesAsync(forceCheck: true));
        var info = await updates.GetDatabaseInfoAsync();
        Assert.Equal(3, info.RecordCount);
        Assert.NotNull(info.LastDownloaded);
    }

    [Fact]
    public async Task AppleDbUpdate_ImportsTheDeviceListAndTheLookupFindsItLocally()
    {
        var root = Directory.CreateTempSubdirectory("perceptron-appledb-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "device"));
        // Two entries: a pad with two identifiers and a released value, and a cable with neither.
        // RecordCount counts both.
        await File.WriteAllTextAsync(Path.Combine(root, "device", "main.json"), """
            [{"name":"Lakeside Pad","identifier":["Lakepad7,1","Lakepad7,2"],"type":"iPad","released":["2031-05-01"]},
             {"name":"Lakeside Cable","type":"Cable"}]
            """);
        using var server = new StubServer("VendorDataServer", "http", "--root", root);
        using var http = new HttpClient();
        // The variable points at the folder that holds main.json, not at the file itself.
        Environment.SetEnvironmentVariable("PERCEPTRON_APPLEDB_URL", $"{server.BaseUrl}/device");
        var repository = new AppleDeviceRepository(await TestDatabase.GetAsync(), NullLogger<AppleDeviceRepository>.Instance);
        var updates = InDataHome(root, () => new AppleDbUpdateService(repository, http, NullLogger<AppleDbUpdateService>.Instance));

        var result = await updates.DownloadUpdateAsync();
        Assert.True(result.Success, result.Error);
        Assert.Equal(2, result.RecordCount);

        // The stand-in has no per-device file, so only the local table can answer.
        using var lookup = new AppleDeviceLookupService(repository, NullLogger<AppleDeviceLookupService>.Instance);
        // Either identifier maps to the pad; the second one is used here.
        var entry = await lookup.LookupModelAsync("Lakepad7,2");
        Assert.Equal("Lakeside Pad", entry?.DeviceName);
        // ReleaseYear is the year taken from the entry's released value.
        Assert.Equal(2031, entry?.ReleaseYear);
    }

    [Fact]
    public async Task VendorProfileManager_PrefersTheHigherPriorityAndFallsBackToOpenPortLinks()
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:1400/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Only /support/review returns a page, holding an anchor whose text is the room
                // name plus rows for IPAddress, SeriesID and SoftwareVersion. Any other path gets
                // an empty 404.
                var page = context.Request.Url!.AbsolutePath == "/support/review"
                    ? "<a name=\"RINCON_000E58A0B1C201400\">Living Room</a><table><tr><td>IPAddress</td><td>127.0.0.1</td></tr>" +
                      "<tr><td>SeriesID</td><td>A100</td></tr><tr><td>SoftwareVersion</td><td>79.1-56030</td></tr></table>"
                    : "";
                context.Response.StatusCode = page.Length > 0 ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(page));
                context.Response.Close();
            }
        });

        using var http = new HttpClient();
        var repository = new AppleDeviceRepository(await TestDatabase.GetAsync(), NullLogger<AppleDeviceRepository>.Instance);
        using var appleLookup = new AppleDeviceLookupService(repository, NullLogger<AppleDeviceLookupService>.Instance);
        // Apple (20) comes first and matches the AirPlay "model" key too; Sonos (25) must still win.
        var manager = new VendorProfileManager([
            new AppleVendorProfile(appleLookup, NullLogger<AppleVendorProfile>.Instance),
            new SonosVendorProfile(new SonosHouseholdService(http, NullLogger<SonosHouseholdService>.Instance)),
            new SynologyNasVendorProfile()]);

        // The device has no port, so the room and firmware can only come from the listener's page
        // on port 1400, while the model name joins the brand with the model property One.
        var speaker = new Device { IpAddress = "127.0.0.1", Vendor = "Sonos, Inc.", Properties = "{\"model\":\"One\"}" };
        var info = await manager.EnrichDeviceAsync(speaker);
        Assert.Equal(("Sonos One", "Speaker", "Living Room", "79.1-56030"),
            (info?.ModelName, info?.DeviceType, info?.RoomName, info?.FirmwareVersion));

        var other = new Device { IpAddress = "127.0.0.1", Vendor = "Acme" };
        // Acme matches no vendor profile, so the fallback BasicProfile is returned.
        Assert.IsType<BasicProfile>(manager.GetMatchingProfile(other));
        // Of ports 22, 8443 and 80, port 80 gives http with no port shown, 8443 gives https with
        // its port, and 22 gives no link.
        Assert.Equal(["http://127.0.0.1/", "https://127.0.0.1:8443/"],
            manager.GetVendorUrls(other, new HashSet<int> { 22, 8443, 80 }).Select(u => u.Url));
    }

    /// <summary>
    /// Creates services whose files live under root/data (LocalApplicationData is read when they are built),
    /// then puts XDG_DATA_HOME back so no other test sees those files.
    /// </summary>
    private static T InDataHome<T>(string root, Func<T> create)
    {
        // The value is saved even when the variable is unset (null), so that setting it back
        // restores the exact prior state, including removal.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The folder must exist, or .NET gives no LocalApplicationData folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        try
        {
            // create runs while the variable points at root/data, and the finally restores the
            // variable even when a constructor throws.
            return create();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }
}
