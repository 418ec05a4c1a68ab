/*
 * Runs the system arp command ("-a" on Windows, "-an" elsewhere), captures its standard output and
 * turns each line into an online DiscoveredDevice with an IPv4 address and a MAC. Each line is
 * first tried as whitespace-separated columns (IP, MAC, type), then as the "(ip) at mac" layout.
 * Both paths end in CreateDevice, which drops non-IPv4, incomplete, malformed and broadcast
 * entries. Cancellation is rethrown; any other failure is logged, and the list gathered so far is
 * returned.
 */
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service that reads the system ARP cache to discover IP-MAC mappings.
/// ARP cache contains entries from recent network activity including broadcasts.
/// </summary>
public class ArpCacheService : IArpCacheService
{
    private readonly ILogger<ArpCacheService> _logger;

    public ArpCacheService(ILogger<ArpCacheService> logger)
    {
        _logger = logger;
    }

    public async Task<IEnumerable<DiscoveredDevice>> GetCachedDevicesAsync(CancellationToken ct = default)
    {
        var devices = new List<DiscoveredDevice>();

        try
        {
            // The delegate yields null only when Process.Start returns null; that case is logged
            // as a warning and an empty list is returned.
            var output = await Task.Run(async () =>
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "arp",
                    Arguments = OperatingSystem.IsWindows() ? "-a" : "-an",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = System.Diagnostics.Process.Start(psi);
                if (process == null)
                    return null;

                // Standard output is read while the code waits for exit, so the child is not left
                // blocked on a full output pipe.
                var outputTask = process.StandardOutput.ReadToEndAsync(ct);
                var waitForExitTask = process.WaitForExitAsync(ct);

                await Task.WhenAll(outputTask, waitForExitTask).ConfigureAwait(false);

                return await outputTask.ConfigureAwait(false);
            }, ct).ConfigureAwait(false);

            if (output == null)
            {
                _logger.LogWarning("Failed to start arp process");
                return devices;
            }

            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                var device = ParseArpLine(line);
                if (device != null)
                {
                    devices.Add(device);
                }
            }

            _logger.LogDebug("Read {Count} devices from ARP cache", devices.Count);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read ARP cache");
        }

        return devices;
    }

    /// <summary>
    /// Parses an ARP cache line. Windows format:
    ///   10.1.100.1           00-11-22-33-44-55     dynamic
    /// macOS/Linux format:
    ///   ? (10.1.100.1) at 00:11:22:33:44:55 [ether] on en0
    /// </summary>
    private DiscoveredDevice? ParseArpLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;

        // Skip header lines
        if (line.Contains("Interface:", StringComparison.OrdinalIgnoreCase))
            return null;
        if (line.Contains("Internet Address", StringComparison.OrdinalIgnoreCase))
            return null;

        // Try Windows format first
        var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 3)
        {
            var device = TryParseWindowsFormat(parts);
            if (device != null)
                return device;
        }

        // Try macOS/Linux format
        if (line.Contains(" at "))
        {
            return TryParseMacFormat(line);
        }

        return null;
    }

    private DiscoveredDevice? TryParseWindowsFormat(string[] parts)
    {
        var ipString = parts[0];
        var macString = parts[1];
        var entryType = parts[2];

        // Only rows typed "dynamic" are kept; any other third column makes the Windows path return
        // null.
        if (!entryType.Equals("dynamic", StringComparison.OrdinalIgnoreCase))
            return null;

        return CreateDevice(ipString, macString);
    }

    private DiscoveredDevice? TryParseMacFormat(string line)
    {
        try
        {
            var ipStart = line.IndexOf('(');
            var ipEnd = line.IndexOf(')');
            if (ipStart < 0 || ipEnd < 0 || ipEnd <= ipStart)
                return null;

            var ipString = line.Substring(ipStart + 1, ipEnd - ipStart - 1);

            var atIndex = line.IndexOf(" at ", StringComparison.OrdinalIgnoreCase);
            if (atIndex < 0)
                return null;

            var afterAt = line.Substring(atIndex + 4);
            var macEndIndex = afterAt.IndexOf(' ');
            var macString = macEndIndex > 0 ? afterAt.Substring(0, macEndIndex) : afterAt;

            return CreateDevice(ipString, macString);
        }
        catch
        {
            return null;
        }
    }

    private DiscoveredDevice? CreateDevice(string ipString, string macString)
    {
        if (!IPAddress.TryParse(ipString, out var ip))
            return null;

        if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return null;

        // Unresolved entries show "incomplete" in place of a MAC and are dropped here.
        if (macString.Contains("incomplete", StringComparison.OrdinalIgnoreCase))
            return null;

        var normalizedMac = NormalizeMacAddress(macString);
        if (normalizedMac == null)
            return null;

        // The check runs on the normalized uppercase dash form, so broadcast written as
        // "ff:ff:ff:ff:ff:ff" is caught too.
        if (normalizedMac == "FF-FF-FF-FF-FF-FF")
            return null;

        try
        {
            var mac = PhysicalAddress.Parse(normalizedMac);
            return new DiscoveredDevice
            {
                IpAddress = ip,
                MacAddress = mac,
                IsOnline = true,
                DiscoveredAt = DateTime.UtcNow,
            };
        }
        catch
        {
            _logger.LogTrace("Failed to parse MAC: {Mac}", macString);
            return null;
        }
    }

    private static string? NormalizeMacAddress(string mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
            return null;

        // Either ':' or '-' separators are accepted, but exactly six groups are required.
        // Single-digit groups are left-padded, so "0:1a:2:3:4:5" becomes "00-1A-02-03-04-05".
        // Groups longer than two characters pass through unchanged and are left to
        // PhysicalAddress.Parse in CreateDevice.
        var parts = mac.Split(new[] { ':', '-' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 6)
            return null;

        var normalized = parts.Select(p => p.PadLeft(2, '0').ToUpperInvariant());
        return string.Join("-", normalized);
    }
}
