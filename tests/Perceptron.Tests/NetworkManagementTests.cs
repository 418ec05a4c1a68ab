/*
 * Runs the network management view against a SonicWall StubServer on https, seeded from the
 * Firewall JSON for each test, together with the Google services that GoogleSheetsTests starts,
 * all on the shared test database. OpenAsync builds the services, saves the firewall settings and
 * credentials, and shows the view as the application's main window. Each test must call it first.
 * From then on the tests act only through visible buttons, tab selection and dialog fields,
 * polling with Until between steps. One test compares scanned devices with reservations and the
 * sheet, then reserves and documents rows. The other browses for a sheet, maps its columns, then
 * saves and removes it for the subnet.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.Logging.Abstractions;
using Perceptron.Models;
using Perceptron.Models.Comparison;
using Perceptron.Models.Documentation;
using Perceptron.Models.Firewall;
using Perceptron.Services.Comparison;
using Perceptron.Services.Credentials;
using Perceptron.Services.Data;
using Perceptron.Services.Documentation;
using Perceptron.Services.Firewall;
using Perceptron.Services.IPAM;
using Perceptron.ViewModels;
using Perceptron.Views;

namespace Perceptron.Tests;

/// <summary>
/// The network management window's view and dialogs, headless, with the services as Program.cs joins them, against
/// stubs/SonicWallServer and the Google stand-in (the "Lab Devices" sheet of GoogleSheetsTests). The dialogs are
/// answered as a user would: their fields filled and their buttons pressed.
/// </summary>
[Collection("Settings")]
public sealed class NetworkManagementTests : IDisposable
{
    /// <summary>
    /// Reservations exist only for the MACs ending 01, 02 and 05, at .1, .2 and .5. Together with
    /// the five scanned devices and the sheet, these produce the six comparison statuses checked
    /// below.
    /// </summary>
    private const string Firewall = """
        {"users": [{"name": "admin", "password": "s3cret"}],
         "scopes": [{"id": 1, "interface": "X0", "rangeStart": "10.9.0.100", "rangeEnd": "10.9.0.199", "gateway": "10.9.0.1", "subnetMask": "255.255.255.0", "enabled": true}],
         "reservations": [{"id": 1, "interface": "X0", "name": "switch", "ipAddress": "10.9.0.1", "macAddress": "00:11:22:33:44:01", "enabled": true},
                          {"id": 2, "interface": "X0", "name": "ap", "ipAddress": "10.9.0.2", "macAddress": "00:11:22:33:44:02", "enabled": true},
                          {"id": 3, "interface": "X0", "name": "printer", "ipAddress": "10.9.0.5", "macAddress": "00:11:22:33:44:05", "enabled": true}],
         "leases": []}
        """;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp file, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _dataFile = Path.GetTempFileName();
    private readonly StubServer _server;
    /// <summary>
    /// Assigned by OpenAsync; nothing here sets them before that.
    /// </summary>
    private FirewallIntegrationManager _firewall = null!;
    private FirewallSettingsService _settings = null!;
    private GoogleSheetsTests.Services _docs = null!;
    private SheetProfileRepository _sheets = null!;
    private NetworkManagementViewModel _vm = null!;
    private Window _window = null!;

    public NetworkManagementTests()
    {
        File.WriteAllText(_dataFile, Firewall);
        // The stub starts in the constructor and stops in Dispose, so each test begins with the
        // firewall state exactly as seeded.
        _server = new StubServer("SonicWallServer", "https", "--data", _dataFile);
    }

    public void Dispose()
    {
        _server.Dispose();
        File.Delete(_dataFile);
    }

    [AvaloniaFact]
    public async Task Comparison_StatusesCountsFilterAndSuggestion_ThenAReservationAndADocumentedDeviceFromTheRows()
    {
        // With the wrong password the manager starts disconnected, and the Firewall tab puts it
        // right later.
        await OpenAsync(password: "wrong");
        var profile = new SheetProfile { Name = "Lab", SubnetCidr = "10.9.0.0/24", SpreadsheetId = "lab", TabName = "Devices" };
        // The mapping is detected from the sheet's real header row and applied before the profile
        // is saved, so the comparison reads the columns the profile holds.
        new ColumnMappingDetector().DetectMappings(await _docs.Drive.GetHeaderRowAsync("lab", "Devices")).ApplyTo(profile);
        await _docs.Settings.SaveProfileAsync(profile);
        try
        {
            _vm.SetScannedDevices([
                new Device { MacAddress = "00:11:22:33:44:01", IpAddress = "10.9.0.1", DeviceName = "Switch", DeviceType = "Switch" },
                new Device { MacAddress = "00-11-22-33-44-02", IpAddress = "10.9.0.12", DeviceName = "AP" },
                new Device { MacAddress = "00:11:22:33:44:03", IpAddress = "10.9.0.3", DeviceName = "NAS", DeviceType = "NAS" },
                new Device { MacAddress = "00:11:22:33:44:05", IpAddress = "10.9.0.5", DeviceName = "Printer" },
                new Device { MacAddress = "00:11:22:33:44:06", IpAddress = "10.9.0.6", DeviceName = "Camera", DeviceType = "Camera" }]);
            await _vm.InitializeAsync();
            // Only the wrong password from OpenAsync separates this state from the connected one
            // reached below.
            Assert.False(_vm.IsFirewallConnected);

            // The firewall tab: the right password, then Test Connection saves and connects.
            ShowTab("Firewall");
            _vm.FirewallPassword = "s3cret";
            await PressAsync("Test Connection");
            await Until(() => _vm.FirewallConnectionStatus == "Connected!");

            ShowTab("Comparison");
            await PressAsync("Refresh Documentation");
            // Ok plus needing attention makes 5 of the 6 rows, so one of the non-Ok statuses is
            // not counted as needing attention.
            await Until(() => _vm.StatusMessage == "Compared 6 devices, 4 need attention" && _vm.ComparisonResults.Count == 6);
            // There are six rows from five scanned devices: 04 is not scanned at all, 05 is
            // reserved but missing from the sheet, and 06 appears in neither the firewall nor the
            // sheet.
            Assert.Equal([("01", ComparisonStatus.Ok), ("02", ComparisonStatus.IpMismatch), ("03", ComparisonStatus.NoReservation),
                ("04", ComparisonStatus.Stale), ("05", ComparisonStatus.NotDocumented), ("06", ComparisonStatus.NewDevice)],
                _vm.ComparisonResults.OrderBy(r => r.MacAddress).Select(r => (r.MacAddress[^2..], r.Status)));
            Assert.Equal((6, 1, 4), (_vm.TotalCount, _vm.OkCount, _vm.NeedingAttentionCount));
            // The IP columns sort by number (.3 before .12), blanks last.
            var grid = _window.GetVisualDescendants().OfType<DataGrid>().Single();
            grid.Columns.Single(c => c.Header as string == "Scanned IP").Sort(ListSortDirection.Ascending);
            // RunJobs lets the grid apply the sort before its CollectionView is read.
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(["10.9.0.1", "10.9.0.3", "10.9.0.5", "10.9.0.6", "10.9.0.12", ""], grid.CollectionView.Cast<DeviceComparisonResult>().Select(r => r.ScannedIp));
            // The NAS matches the Servers profile (.20-.39) on the firewall's network.
            var nas = Row("03");
            Assert.Equal(("127.0.0.20", "server-20"), (nas.SuggestedIp, nas.SuggestedName));

            await PressAsync("No Reservation");
            // The filter leaves two rows, and All brings back all six.
            await Until(() => _vm.ComparisonResults.Count == 2);
            await PressAsync("All");
            await Until(() => _vm.ComparisonResults.Count == 6);

            // Reserve: the dialog opens with the suggestion; the user keeps the NAS where it is.
            await PressAsync("Reserve", "03");
            var reserve = await DialogAsync<EditDeviceDialog>();
            Assert.Equal(("server-20", "127.0.0.20"), (Field(reserve, "DeviceNameTextBox").Text, Field(reserve, "IpAddressTextBox").Text));
            (Field(reserve, "DeviceNameTextBox").Text, Field(reserve, "IpAddressTextBox").Text) = ("nas", "10.9.0.3");
            await PressAsync(reserve, "Save");
            await Until(() => Row("03").Status == ComparisonStatus.Ok);
            // The manager's reservations are refreshed before FindReservationByMac, so the check
            // sees what the server now holds.
            await _firewall.RefreshReservationsAsync();
            var reservation = _firewall.FindReservationByMac("00:11:22:33:44:03");
            Assert.Equal(("nas", "10.9.0.3"), (reservation?.Name, reservation?.IpAddress));

            // Document: the camera is appended to the sheet under the name typed.
            await PressAsync("Document", "06");
            var document = await DialogAsync<EditDeviceDialog>();
            Field(document, "DeviceNameTextBox").Text = "Hall camera";
            await PressAsync(document, "Save");
            // Once in the sheet but still without a reservation, the camera moves from NewDevice
            // to NoReservation.
            await Until(() => Row("06").Status == ComparisonStatus.NoReservation);
            var appended = Assert.Single(await _docs.Drive.GetDataRowsAsync("lab", "Devices", 6, 5));
            // Exactly one row is appended, and its first three cells hold the typed name, the MAC
            // in colon form and the IP.
            Assert.Equal(["Hall camera", "00:11:22:33:44:06", "10.9.0.6"], appended.Take(3));

            // Documented again, the camera's MAC stands twice in the sheet, and the comparison still refreshes.
            var camera = Row("06");
            await PressAsync("Document", "06");
            await PressAsync(await DialogAsync<EditDeviceDialog>(), "Save");
            // Waiting for IsSyncing to turn on and then off ties the wait to this second save
            // rather than to the idle state left by the first.
            await Until(() => camera.IsSyncing);
            await Until(() => !camera.IsSyncing);
            Assert.Equal(2, (await _docs.Drive.GetDataRowsAsync("lab", "Devices", 6, 5)).Count);
            Assert.StartsWith("Compared 6 devices", _vm.StatusMessage);

            // A certificate check chosen in Settings stays through a save on the firewall tab.
            var primary = (await _settings.GetPrimaryAsync())!;
            primary.VerifySsl = true;
            await _settings.SaveAsync(primary);
            ShowTab("Firewall");
            await PressAsync("Save");
            await Until(() => _vm.FirewallConnectionStatus == "Settings saved");
            Assert.True((await _settings.GetPrimaryAsync())!.VerifySsl);
        }
        finally
        {
            // The sheet profile is deleted even when an assertion fails, so it does not stay in
            // the shared database for other tests.
            await _docs.Settings.DeleteProfileAsync(profile.Id);
        }
    }

    [AvaloniaFact]
    public async Task SheetBrowser_SearchAndFolders_ThenTheConfiguredSheetIsSavedForTheSubnet_AndRemoved()
    {
        await OpenAsync(password: "s3cret");
        await _vm.InitializeAsync();
        Assert.Equal("127.0.0.0/24", _vm.CurrentSubnetCidr);

        ShowTab("Documentation Sheets");
        await PressAsync("+ Add Sheet");
        var browser = await DialogAsync<SheetBrowserDialog>();
        var files = (SheetBrowserDialogViewModel)browser.DataContext!;
        // The root lists three entries. Typing a filter narrows them to the matching sheet, and
        // clearing it brings back all three.
        Assert.Equal(["Network", "Budget", "Rack"], files.Items.Select(f => f.Name));
        browser.GetVisualDescendants().OfType<TextBox>().Single().Text = "lab";
        await Until(() => files.Items.Select(f => f.Name).SequenceEqual(["Lab Devices"]));
        browser.GetVisualDescendants().OfType<TextBox>().Single().Text = "";
        await Until(() => files.Items.Count == 3);
        // Entry 0 is Network, and opening it lists Archive and Lab Devices, so entry 1, selected
        // next, is Lab Devices.
        files.ItemDoubleClickedCommand.Execute(files.Items[0]);
        await Until(() => files.Items.Select(f => f.Name).SequenceEqual(["Archive", "Lab Devices"]));
        Assert.Equal(["My Drive", "Network"], files.Breadcrumbs.Select(b => b.Name));
        files.SelectedFile = files.Items[1];
        await PressAsync(browser, "Select");

        // The configuration dialog reads the first tab's header and preview and maps the columns itself.
        var config = await DialogAsync<SheetConfigurationDialog>();
        var sheet = (SheetConfigurationViewModel)config.DataContext!;
        // This waits until detection has produced a valid mapping and the three preview rows have
        // loaded.
        await Until(() => sheet.ColumnMapping.IsValid && sheet.ColumnMapping.PreviewRows.Count == 3);
        Assert.Equal(("Lab Devices", "Devices", 100), (sheet.SpreadsheetTitle, sheet.SelectedTab?.Title, sheet.ColumnMapping.ConfidenceScore));
        // Reloaded with another header row (a data row: no column is found), and back, the dialog shows the mapping it
        // holds and three preview rows.
        foreach (var (row, firstHeader, mapping) in new[] { (2, "Switch", new[] { -1, -1, -1, -1, -1, -1, -1, -1, -1 }),
                     (1, "Device Name", new[] { 0, 1, 2, -1, 3, 4, -1, -1, -1 }) })
        {
            sheet.HeaderRow = row;
            await PressAsync(config, "Reload");
            await Until(() => !sheet.IsLoadingHeaders && sheet.ColumnMapping.Headers.FirstOrDefault() == firstHeader && sheet.ColumnMapping.PreviewRows.Count > 0);
            var held = sheet.ColumnMapping;
            Assert.Equal(3, held.PreviewRows.Count);
            // The order is name, MAC, IP, type, location, notes, vendor, model and last seen. With
            // header row 1 that gives columns 0, 1 and 2, location 3 and notes 4.
            Assert.Equal(mapping, new[] { held.NameColumnIndex, held.MacColumnIndex, held.IpColumnIndex, held.TypeColumnIndex, held.LocationColumnIndex,
                held.NotesColumnIndex, held.VendorColumnIndex, held.ModelColumnIndex, held.LastSeenColumnIndex });
            // No selection shows "not mapped", as entry 0 does.
            Assert.Equal(mapping, config.GetVisualDescendants().OfType<ComboBox>().Where(c => c.ItemsSource == held.ColumnOptions)
                .Select(c => Math.Max(c.SelectedIndex, 0) - 1));
        }
        await PressAsync(config, "Save");
        await Until(() => _vm.SubnetSheetConfigs.Count == 1);
        var saved = Assert.Single(await _sheets.GetBySubnetAsync("127.0.0.0/24"));
        // The saved name joins the spreadsheet title and the tab, and the columns are stored as
        // indexes from the row-1 mapping.
        Assert.Equal(("Lab Devices - Devices", "lab", "Devices", 0, 1, 2), (saved.Name, saved.SpreadsheetId, saved.TabName, saved.NameColumn, saved.MacAddressColumn, saved.IpAddressColumn));

        await PressAsync("Remove");
        await Until(() => _vm.SubnetSheetConfigs.Count == 0);
        // The removal reaches the repository, not just the view's list.
        Assert.Empty(await _sheets.GetBySubnetAsync("127.0.0.0/24"));
    }

    /// <summary>
    /// The services as Program.cs joins and starts them, the firewall saved at the stand-in with the password given,
    /// and the view in the main window, where the view model opens its dialogs.
    /// </summary>
    private async Task OpenAsync(string password)
    {
        var db = await TestDatabase.GetAsync();
        _docs = await GoogleSheetsTests.StartAsync();
        var settings = _settings = new FirewallSettingsService(new FirewallSettingsRepository(db, NullLogger<FirewallSettingsRepository>.Instance),
            new LinuxCredentialStore(db, NullLogger<LinuxCredentialStore>.Instance), NullLogger<FirewallSettingsService>.Instance, NullLoggerFactory.Instance);
        // The primary row may already exist from an earlier test in the shared database, so it is
        // reused and overwritten rather than added again.
        var saved = await settings.GetPrimaryAsync() ?? new FirewallSettings { Name = "Default" };
        (saved.IsEnabled, saved.FirewallType, saved.VerifySsl, saved.BaseUrl) = (true, FirewallType.SonicWall6x, false, "https://" + $"127.0.0.1:{_server.Port}");
        // The returned settings are kept because they carry the Id that the credentials are saved
        // under.
        saved = await settings.SaveAsync(saved);
        await settings.SaveCredentialsAsync(saved.Id, "admin", password);
        _firewall = new FirewallIntegrationManager(settings, NullLogger<FirewallIntegrationManager>.Instance);
        // The manager connects with the password just saved, so "wrong" leaves it disconnected.
        await _firewall.InitializeAsync();
        var profiles = new DeviceProfileService(new DeviceProfileRepository(db, NullLogger<DeviceProfileRepository>.Instance), NullLogger<DeviceProfileService>.Instance);
        await profiles.LoadAsync();
        var allocation = new IpAllocationService(NullLogger<IpAllocationService>.Instance);
        _sheets = new SheetProfileRepository(db, NullLogger<SheetProfileRepository>.Instance);
        _vm = new NetworkManagementViewModel(new DeviceRepository(db, NullLogger<DeviceRepository>.Instance), _firewall, _docs.Manager,
            new ComparisonService(profiles, allocation, NullLogger<ComparisonService>.Instance), profiles, allocation, settings, _sheets,
            _docs.Drive, new ColumnMappingDetector(), NullLogger<NetworkManagementViewModel>.Instance);

        _window = new Window { Width = 1200, Height = 700, Content = new NetworkManagementView { DataContext = _vm } };
        ((ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow = _window;
        _window.Show();
    }

    /// <summary>
    /// Single throws when no row, or more than one row, has a MAC ending in that suffix.
    /// </summary>
    private DeviceComparisonResult Row(string macEnd) => _vm.ComparisonResults.Single(r => r.MacAddress.EndsWith(macEnd));

    private void ShowTab(string header)
    {
        // Only the first TabControl is switched, and the header must match exactly one TabItem.
        _window.GetVisualDescendants().OfType<TabControl>().First().SelectedItem =
            _window.GetVisualDescendants().OfType<TabItem>().Single(t => t.Header as string == header);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Presses the button with that caption (in the comparison row of the MAC ending so, when given) as a click does,
    /// once it is shown and enabled.
    /// </summary>
    private Task PressAsync(string caption, string? macEnd = null) =>
        PressAsync(_window, caption, macEnd == null ? null : row => row is DeviceComparisonResult r && r.MacAddress.EndsWith(macEnd));

    private static async Task PressAsync(Window window, string caption, Func<object?, bool>? item = null)
    {
        Button? button = null;
        // This polls until a button whose Content is exactly the caption string is visible and
        // enabled and, when a filter is given, is bound to a matching row.
        await Until(() => (button = window.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => b.Content as string == caption && b.IsEffectivelyVisible && b.IsEffectivelyEnabled && (item == null || item(b.DataContext)))) != null);
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button!)).Invoke();
    }

    private async Task<T> DialogAsync<T>() where T : Window
    {
        await Until(() => _window.OwnedWindows.OfType<T>().Any());
        // Single fails when two dialogs of that type are open at once.
        return _window.OwnedWindows.OfType<T>().Single();
    }

    private static TextBox Field(Window window, string name) => window.FindControl<TextBox>(name)!;

    private static async Task Until(Func<bool> done)
    {
        // The loop allows up to 200 rounds of 50 ms, about ten seconds, running dispatcher jobs
        // each round so that work on the UI thread can advance.
        for (var i = 0; i < 200 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }

        // The final check turns a timeout into a test failure rather than letting the test
        // continue silently.
        Assert.True(done());
    }
}
