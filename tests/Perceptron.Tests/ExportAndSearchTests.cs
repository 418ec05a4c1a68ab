/*
 * Checks the CSV export and the device table filter against in-memory data. The export test writes
 * two devices to a fresh temp file, reads the lines back, and deletes the file. It then checks
 * that an empty list is refused without writing anything. The filter test fills
 * DeviceTableViewModel.Devices and checks both the count ApplyFilter returns and what
 * FilteredDevices then holds.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Perceptron.Models;
using Perceptron.Services.Export;
using Perceptron.Services.Search;
using Perceptron.ViewModels;

namespace Perceptron.Tests;

public class ExportAndSearchTests
{
    [Fact]
    public async Task Export_WritesHeaderAndOneRowPerDevice_AndRefusesAnEmptyList()
    {
        var service = new CsvExportService(NullLogger<CsvExportService>.Instance);
        // A new name on every run keeps runs from meeting each other's file.
        var path = Path.Combine(Path.GetTempPath(), $"perceptron-export-{Guid.NewGuid():N}.csv");
        var devices = new[]
        {
            new DeviceEntity { IpAddress = "10.0.0.2", MacAddress = "aabbccddeeff", DeviceName = "Printer, upstairs", Status = 1,
                FirstSeen = "2026-01-02T03:04:05.0000000Z", LastSeen = "2026-01-02T03:04:05.0000000Z" },
            new DeviceEntity { IpAddress = "10.0.0.3", MacAddress = "11:22:33:44:55:66", Vendor = "Sonos", Status = 0,
                FirstSeen = "2026-01-02T03:04:05.0000000Z", LastSeen = "2026-01-02T03:04:05.0000000Z" },
        };
        try
        {
            Assert.True(await service.ExportDevicesToFileAsync(devices, path));
            var lines = File.ReadAllLines(path);
            Assert.Equal(
                "IP Address,MAC Address,Device Name,Vendor,Model,Device Type,Status,DNS Name,mDNS Name,UPnP Name,First Seen,Last Seen",
                lines[0]);
            Assert.Equal(3, lines.Length);
            // The unseparated lowercase MAC comes out upper case with colons, and the name holding
            // a comma is quoted. Empty fields stay empty, status 1 reads Online, and the
            // timestamps lose their fraction and gain UTC.
            Assert.Equal("10.0.0.2,AA:BB:CC:DD:EE:FF,\"Printer, upstairs\",,,,Online,,,,2026-01-02 03:04:05 UTC,2026-01-02 03:04:05 UTC", lines[1]);
            // A MAC already in colon form is kept as written, and status 0 reads Offline.
            Assert.StartsWith("10.0.0.3,11:22:33:44:55:66,,Sonos,,,Offline,", lines[2]);
        }
        finally
        {
            File.Delete(path);
        }

        // An empty list is refused with false; the file was deleted above, so its absence shows
        // nothing was written.
        Assert.False(await service.ExportDevicesToFileAsync([], path));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Search_FiltersTheDeviceTable_AndABlankQueryShowsAll()
    {
        var table = new DeviceTableViewModel(new DeviceSearchService());
        table.Devices.Add(new Device { IpAddress = "192.168.1.10", DeviceName = "Living Room", Vendor = "Sonos" });
        table.Devices.Add(new Device { IpAddress = "192.168.1.11", DeviceName = "Kitchen", Vendor = "Sonos, Inc." });
        table.Devices.Add(new Device { IpAddress = "192.168.1.12", DeviceName = "Thermostat", Vendor = "ecobee" });

        // Matches the vendor without regard to case, so both vendor spellings count, and returns
        // the number of devices shown.
        Assert.Equal(2, table.ApplyFilter("sonos"));
        Assert.Equal(["Living Room", "Kitchen"], table.FilteredDevices.Select(d => d.DeviceName));

        // A query of only spaces counts as blank, so all three devices are shown.
        Assert.Equal(3, table.ApplyFilter("   "));
        Assert.Equal(3, table.FilteredDevices.Count());
    }
}
