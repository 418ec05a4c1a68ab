/*
 * Checks two IPAM services. IpAllocationService must pick a free address within a profile's octet
 * range, and DeviceProfileService must choose between two profiles that both match a device. The
 * allocation test runs in memory. The matching test saves its profiles to the shared test database
 * under GUID-suffixed names so that rows left there by other tests do not collide with them.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Perceptron.Models;
using Perceptron.Models.Firewall;
using Perceptron.Models.IPAM;
using Perceptron.Services.Data;
using Perceptron.Services.IPAM;

namespace Perceptron.Tests;

public class IpamTests
{
    [Fact]
    public async Task NextAvailableIp_SkipsReservedAndUsedAddresses_AndIsNullWhenTheRangeIsFull()
    {
        var service = new IpAllocationService(NullLogger<IpAllocationService>.Instance);
        var profile = new DeviceProfile { Name = "Cameras", IpRangeStartOctet = 50, IpRangeEndOctet = 52, DescriptionTemplate = "camera-{Octet}" };
        var device = new Device { IpAddress = "10.0.0.200", MacAddress = "aa:bb:cc:dd:ee:ff" };
        var reservations = new[] { new DhcpReservation { IpAddress = "10.0.0.50", MacAddress = "11:22:33:44:55:66" } };

        // Tracing the range 50 to 52 on prefix 10.0.0: .50 is reserved and .51 is in the used
        // list, so .52 is chosen and {Octet} in the template becomes 52.
        var allocation = await service.GetNextAvailableIpAsync(device, profile, reservations, ["10.0.0.51"], "10.0.0");

        Assert.Equal("10.0.0.52", allocation?.IpAddress);
        Assert.Equal("camera-52", allocation?.SuggestedName);
        // Once .52 is also used, every address from 50 to 52 is taken, and the result is null
        // rather than an address outside the range.
        Assert.Null(await service.GetNextAvailableIpAsync(device, profile, reservations, ["10.0.0.51", "10.0.0.52"], "10.0.0"));
    }

    [Fact]
    public async Task MatchDevice_AfterLoad_PicksTheHigherPriorityOfTwoMatchingProfiles()
    {
        var db = await TestDatabase.GetAsync();
        var service = new DeviceProfileService(
            new DeviceProfileRepository(db, NullLogger<DeviceProfileRepository>.Instance),
            NullLogger<DeviceProfileService>.Instance);
        var id = Guid.NewGuid().ToString("N");
        await service.LoadAsync();
        await service.SaveProfileAsync(new DeviceProfile
        {
            Name = $"low-{id}", Priority = 400,
            Rules = [new DetectionRule { Type = DetectionRuleType.Vendor, Value = $"vendor-{id}" }]
        });
        await service.SaveProfileAsync(new DeviceProfile
        {
            Name = $"high-{id}", Priority = 500,
            Rules = [new DetectionRule { Type = DetectionRuleType.Model, Value = $"model-{id}" }]
        });
        // Case and surrounding text differ from the rule values, yet both rules still match, and
        // of the two matches priority 500 wins over 400.
        var device = new Device { Vendor = $"Vendor-{id} Inc.", Model = $"MODEL-{id}" };

        var profile = await service.MatchDeviceAsync(device);

        Assert.Equal($"high-{id}", profile?.Name);
    }
}
