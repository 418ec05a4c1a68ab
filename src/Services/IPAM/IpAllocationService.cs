using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Models.Documentation;
using Perceptron.Models.Firewall;
using Perceptron.Models.IPAM;

namespace Perceptron.Services.IPAM;

/// <summary>
/// Service for allocating IP addresses based on device profiles. Only the last octet is
/// allocated; the first three come from the network prefix.
/// </summary>
public class IpAllocationService : IIpAllocationService
{
    private readonly ILogger<IpAllocationService> _logger;

    public IpAllocationService(ILogger<IpAllocationService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<IpAllocation?> GetNextAvailableIpAsync(
        Device device,
        DeviceProfile profile,
        IEnumerable<DhcpReservation> existingReservations,
        IEnumerable<string>? usedIps = null,
        string? networkPrefix = null)
    {
        var taken = existingReservations.Select(r => r.IpAddress).ToHashSet();
        if (usedIps != null) taken.UnionWith(usedIps);

        var ipAddress = GetFreeIps(profile, taken, networkPrefix).FirstOrDefault();
        if (ipAddress == null)
        {
            _logger.LogDebug("No free IP left in the range of profile {Profile}", profile.Name);
            return Task.FromResult<IpAllocation?>(null);
        }

        return Task.FromResult<IpAllocation?>(new IpAllocation
        {
            IpAddress = ipAddress,
            // The name is built for the new address, so {Octet} is the allocated one.
            SuggestedName = GenerateName(device, profile, ipAddress)!,
            ProfileName = profile.Name
        });
    }

    /// <inheritdoc />
    public IpAvailabilityResult CheckIpAvailability(
        string ipAddress,
        IEnumerable<DhcpReservation> existingReservations,
        IEnumerable<DocumentedDevice>? documentedDevices = null,
        IEnumerable<Device>? scannedDevices = null)
    {
        var reservation = existingReservations.FirstOrDefault(r => r.IpAddress == ipAddress);
        if (reservation != null)
        {
            return Unavailable(ipAddress, IpUnavailableReason.HasReservation,
                $"Reserved for {reservation.Name} ({reservation.MacAddress})");
        }

        var documented = documentedDevices?.FirstOrDefault(d => d.IpAddress == ipAddress);
        if (documented != null)
        {
            return Unavailable(ipAddress, IpUnavailableReason.DocumentedElsewhere,
                $"Documented for {documented.Name} ({documented.MacAddress})");
        }

        var scanned = scannedDevices?.FirstOrDefault(d => d.IpAddress == ipAddress);
        if (scanned != null)
        {
            return Unavailable(ipAddress, IpUnavailableReason.InUse,
                $"In use by {scanned.DeviceName} ({scanned.MacAddress})");
        }

        return new IpAvailabilityResult { IpAddress = ipAddress, IsAvailable = true };
    }

    /// <inheritdoc />
    public List<string> GetAvailableIpsInRange(
        DeviceProfile profile,
        IEnumerable<DhcpReservation> existingReservations,
        string networkPrefix,
        int limit = 10)
    {
        var taken = existingReservations.Select(r => r.IpAddress).ToHashSet();
        return GetFreeIps(profile, taken, networkPrefix).Take(limit).ToList();
    }

    /// <summary>
    /// Also takes a firewall BaseUrl: "https://192.168.1.1:443/" gives "192.168.1".
    /// </summary>
    public string ExtractNetworkPrefix(string ipAddress)
    {
        var host = ipAddress.Trim();
        var schemeEnd = host.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd >= 0) host = host[(schemeEnd + 3)..];

        var end = host.IndexOfAny(new[] { ':', '/' });
        if (end >= 0) host = host[..end];

        return string.Join('.', host.Split('.').Take(3));
    }

    /// <inheritdoc />
    public string? GenerateSuggestedName(Device device, DeviceProfile profile)
    {
        return GenerateName(device, profile, device.IpAddress);
    }

    /// <summary>
    /// Throws FormatException unless the text is four dot-separated numbers from 0 to 255.
    /// </summary>
    public (byte a, byte b, byte c, byte d) ParseIpAddress(string ipAddress)
    {
        var parts = ipAddress.Trim().Split('.');
        if (parts.Length != 4)
        {
            throw new FormatException($"Not an IPv4 address: {ipAddress}");
        }

        return (byte.Parse(parts[0]), byte.Parse(parts[1]), byte.Parse(parts[2]), byte.Parse(parts[3]));
    }

    /// <inheritdoc />
    public string FormatIpAddress(byte a, byte b, byte c, byte d)
    {
        return $"{a}.{b}.{c}.{d}";
    }

    /// <summary>
    /// Addresses of the profile's range, lowest first, that are not in taken. The prefix is the
    /// given one, else that of IpRangeStart. An octet of 0 is read from IpRangeStart/IpRangeEnd.
    /// The network (.0) and broadcast (.255) addresses are never offered.
    /// </summary>
    private IEnumerable<string> GetFreeIps(DeviceProfile profile, HashSet<string> taken, string? networkPrefix)
    {
        var prefix = !string.IsNullOrEmpty(networkPrefix)
            ? networkPrefix
            : !string.IsNullOrEmpty(profile.IpRangeStart) ? ExtractNetworkPrefix(profile.IpRangeStart) : null;
        if (prefix == null)
        {
            _logger.LogWarning("Profile {Profile} has no network prefix to allocate from", profile.Name);
            yield break;
        }

        int start = profile.IpRangeStartOctet != 0 ? profile.IpRangeStartOctet : LastOctet(profile.IpRangeStart);
        int end = profile.IpRangeEndOctet != 0 ? profile.IpRangeEndOctet : LastOctet(profile.IpRangeEnd);

        for (var octet = Math.Max(start, 1); octet <= Math.Min(end, 254); octet++)
        {
            var ipAddress = $"{prefix}.{octet}";
            if (!taken.Contains(ipAddress))
            {
                yield return ipAddress;
            }
        }
    }

    private static byte LastOctet(string? ipAddress)
    {
        var parts = ipAddress?.Split('.');
        return parts?.Length == 4 && byte.TryParse(parts[3], out var octet) ? octet : (byte)0;
    }

    /// <summary>
    /// Fills the profile's DescriptionTemplate and turns it into a lowercase hostname (letters,
    /// digits and single hyphens, at most 63 characters). Returns null when nothing is left, so
    /// callers fall back to the device's own name.
    /// </summary>
    private static string? GenerateName(Device device, DeviceProfile profile, string ipAddress)
    {
        var name = FirstNonEmpty(device.DeviceName, device.MdnsName, device.DnsName, device.UpnpName);
        var mac = device.MacAddress.Replace(":", "").Replace("-", "");
        var octet = ipAddress.Split('.').Last();

        var text = (string.IsNullOrEmpty(profile.DescriptionTemplate) ? "{Name}" : profile.DescriptionTemplate)
            .Replace("{Name}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{Vendor}", device.Vendor, StringComparison.OrdinalIgnoreCase)
            .Replace("{Model}", device.Model, StringComparison.OrdinalIgnoreCase)
            .Replace("{Type}", device.DeviceType, StringComparison.OrdinalIgnoreCase)
            .Replace("{Mac}", mac, StringComparison.OrdinalIgnoreCase)
            .Replace("{Octet}", octet, StringComparison.OrdinalIgnoreCase);

        var hostname = Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (hostname.Length > 63) hostname = hostname[..63].TrimEnd('-');
        return hostname.Length > 0 ? hostname : null;
    }

    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? string.Empty;
    }

    private static IpAvailabilityResult Unavailable(string ipAddress, IpUnavailableReason reason, string description)
    {
        return new IpAvailabilityResult
        {
            IpAddress = ipAddress,
            IsAvailable = false,
            Reason = reason,
            ConflictDescription = description
        };
    }
}
