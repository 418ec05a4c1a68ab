/*
 * Drives InspectorPanelView headlessly in a plain window over the process-wide services and checks
 * what the inspector shows for a selected device. The outlet test points the OvrC settings at a
 * StubServer seeded with one WattBox and three outlets, then signs in and selects a matching
 * device. It toggles one outlet and saves an edit, reading each result back through the
 * integration manager's outlet service. The links test answers two local ports with an
 * HttpListener and expects only the URL that returns 200 to be listed. Both tests poll view-model
 * state with StartTests.Until before they read the visual tree.
 */
using System.Net;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Perceptron.Models;
using Perceptron.Services.Data;
using Perceptron.Services.OvrC;
using Perceptron.ViewModels;
using Perceptron.Views;
using Perceptron.Views.Controls;

namespace Perceptron.Tests;

/// <summary>
/// The inspector's OvrC outlets and web links, in InspectorPanelView with the services Program builds.
/// </summary>
// Program.Services is one for the process, and the OvrC settings are single rows of the shared database.
[Collection("Settings")]
public class InspectorPanelTests
{
    /// <summary>
    /// One user, one location and one PDU whose MAC and LAN address match the Device selected
    /// later. Only the NVR outlet has a state, OFF, yet the Router row is expected to read On, and
    /// its power of 12 is expected to render as 12.0W.
    /// </summary>
    private const string OvrCData = """
        {"users":[{"username":"installer@example.com","password":"rack-pass"}],
         "locations":[{"customerId":"loc-1","customerName":"Lake House","timezone":"America/Denver"}],
         "devices":[{"deviceId":"wb-1","name":"Rack WattBox","macAddress":"00:0C:4D:12:34:56","lanAddress":"127.0.0.50",
           "model":"WB-800-IPVM-12","type":"PDU","brand":"WattBox","locationId":"loc-1","voltage":120,
           "outlets":[{"name":"Router","power":12,"current":5},{"name":"Switch","power":30,"current":3},{"name":"NVR","state":"OFF","power":40,"current":4}]}]}
        """;

    /// <summary>
    /// Each call creates a new view model and shows its window, so the controls are laid out and
    /// visible for Shown. The caller closes the window.
    /// </summary>
    private static (InspectorPanelViewModel, Window) ShowInspector()
    {
        var inspector = new InspectorPanelViewModel();
        var window = new Window { Content = new InspectorPanelView { DataContext = inspector } };
        window.Show();
        return (inspector, window);
    }

    private static IEnumerable<T> Shown<T>(Window window) where T : Control
    {
        // Pending dispatcher jobs run first, so bindings and layout reflect the latest view-model
        // changes before the tree is read.
        Dispatcher.UIThread.RunJobs();
        // IsEffectivelyVisible drops controls on unselected tabs or under hidden parents, so only
        // what a user would see is returned.
        return window.GetVisualDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task Outlets_OfTheSelectedOvrCDevice_AreShown_SwitchedAndSavedOnTheStandIn()
    {
        // The GUID keeps the temp name unique, and the file is deleted as soon as the StubServer
        // has been constructed.
        var data = Path.Combine(Path.GetTempPath(), $"ovrc-{Guid.NewGuid():N}.json");
        File.WriteAllText(data, OvrCData);
        using var stub = new StubServer("OvrCServer", "http", "--data", data);
        File.Delete(data);
        var services = await StartTests.ProgramServices.Value;
        // The base URL is written to the repository before LoadAsync, so the settings service
        // loads the stub's address.
        await services.GetRequiredService<IOvrCSettingsRepository>().SetStringAsync("BaseUrl", stub.BaseUrl);
        var ovrc = services.GetRequiredService<IOvrCSettingsService>();
        await ovrc.LoadAsync();
        ovrc.IsEnabled = true;
        await ovrc.SaveCredentialsAsync("installer@example.com", "rack-pass");
        var outlets = services.GetRequiredService<IOvrCIntegrationManager>().Outlets;
        var (inspector, window) = ShowInspector();

        // The IP, the MAC and the ovrc deviceId in RawDiscoveryData all match the seeded device
        // wb-1, which ties this selection to its outlets.
        inspector.SelectedDevice = new Device
        {
            IpAddress = "127.0.0.50", MacAddress = "00:0C:4D:12:34:56",
            RawDiscoveryData = """{"ovrc":{"deviceId":"wb-1","name":"Rack WattBox"}}"""
        };
        await StartTests.Until(() => inspector.OvrCOutlets.Count == 3);
        var texts = Shown<TextBlock>(window).Select(t => t.Text).ToList();
        Assert.Contains("Rack WattBox", texts);
        // In visual order, each outlet row's texts follow its name: the state, the wattage with
        // one decimal, and a delay of 1s that the seed data never sets.
        Assert.Equal(["Router", "On", "12.0W", "Delay 1s"], texts.SkipWhile(t => t != "Router").Take(4));

        // The first outlet's switch, through the command it is bound to.
        Shown<ToggleSwitch>(window).First().Command!.Execute(null);
        // The Router's state text is the element right after its name, and polling it waits for
        // the view to catch up with the toggle.
        await StartTests.Until(() => Shown<TextBlock>(window).Select(t => t.Text).SkipWhile(t => t != "Router").ElementAt(1) == "Off");
        // Outlet numbers start at 1: here 1 is the Router, and 3 is the NVR edited below at list
        // index 2.
        Assert.Equal(OvrCOutletState.Off, (await outlets.GetOutletAsync("wb-1", 1))!.State);
        Assert.False(Shown<ToggleSwitch>(window).First().IsChecked);

        inspector.StartEditingOutletsCommand.Execute(null);
        var nvr = inspector.OvrCOutlets[2];
        (nvr.EditName, nvr.EditMethodIndex, nvr.EditPowerOnDelay) = ("Recorder", 2, 7);
        await inspector.SaveAllOutletsCommand.ExecuteAsync(null);
        // Saving all outlets also leaves editing mode.
        Assert.False(inspector.IsEditingOutlets);
        var saved = (await outlets.GetOutletAsync("wb-1", 3))!;
        Assert.Equal(("Recorder", OvrCOutletMethod.ResetOnly, 7), (saved.Name, saved.Method, saved.PowerOnDelay));
        window.Close();
        // Stops the outlet refresh timer.
        inspector.Dispose();
    }

    [AvaloniaFact]
    public async Task Links_ShowTheCandidateUrlsThatAnswer_AndNotAnErrorPage()
    {
        using var device = new HttpListener();
        // One listener serves both ports: 8008 answers 200 and 8888 answers 404, so both ports are
        // open but only one of them is usable.
        device.Prefixes.Add("http://127.0.0.1:8008/");
        device.Prefixes.Add("http://127.0.0.1:8888/");
        device.Start();
        // The discarded task serves requests until the listener is disposed at the end of the
        // test.
        _ = Task.Run(async () =>
        {
            while (device.IsListening)
            {
                var context = await device.GetContextAsync();
                var printer = context.Request.Url!.Port == 8008;
                // The 404 response still carries an HTML page with a title, so the inspector must
                // judge the status and not merely the presence of a page.
                context.Response.StatusCode = printer ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(
                    printer ? "<html><title>Printer</title></html>" : "<html><title>404 Not Found</title></html>"));
                context.Response.Close();
            }
        });
        // Nothing from the services is used directly here; the await only makes sure they are
        // built before the inspector is created.
        await StartTests.ProgramServices.Value;
        var (inspector, window) = ShowInspector();

        // Each port gives an http and an https candidate; only the printer's page answers.
        inspector.SelectedDevice = new Device
        {
            IpAddress = "127.0.0.1",
            OpenPorts = """[{"Port":8008,"Protocol":"TCP","ServiceName":"HTTP"},{"Port":8888,"Protocol":"TCP","ServiceName":"HTTP"}]"""
        };
        // The wait ends once the failing candidates have been dropped and only the answering URL
        // remains.
        await StartTests.Until(() => inspector.DeviceUrls.Count == 1);
        // The links are on the second tab, and until it is selected their ClickableUrl controls
        // are not effectively visible, so Shown would return none.
        inspector.SelectedTabIndex = 1;
        // The label carries the port, and the URL ends with a slash.
        Assert.Equal([("http://127.0.0.1:8008/", "Web Interface (8008)")], Shown<ClickableUrl>(window).Select(u => (u.Url, u.Text)));
        window.Close();
    }
}
