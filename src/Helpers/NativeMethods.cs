using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Perceptron.Helpers;

/// <summary>
/// Provides helper methods for native operations.
/// </summary>
public static class NativeMethods
{
#pragma warning disable SYSLIB1054
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    [SupportedOSPlatform("windows")]
    private static extern int SendARP(uint destIP, uint srcIP, byte[] macAddr, ref int macAddrLen);
#pragma warning restore SYSLIB1054

    [SupportedOSPlatform("windows")]
    private static PhysicalAddress? GetMacAddressWindows(IPAddress ipAddress)
    {
        // Six bytes holds one Ethernet hardware address, and macAddrLen tells SendARP how much
        // room it has.
        byte[] macAddr = new byte[6];
        int macAddrLen = macAddr.Length;

        // GetAddressBytes is in network order and BitConverter reads it in machine order, giving
        // the in-memory layout SendARP expects for an IPv4 address; a source of 0 lets the system
        // choose the interface.
        int result = SendARP(BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0), 0, macAddr, ref macAddrLen);
        if (result == 0 && macAddrLen > 0)
        {
            return new PhysicalAddress(macAddr);
        }
        return null;
    }

    [SupportedOSPlatform("macos")]
    [SupportedOSPlatform("linux")]
    private static PhysicalAddress? GetMacAddressUnix(IPAddress ipAddress)
    {
        try
        {
            // Send a ping first to ensure ARP entry exists
            try
            {
                using var ping = new Ping();
                // The ping only gives the system reason to resolve the address; its reply is
                // ignored and its 100 ms timeout bounds the wait.
                ping.Send(ipAddress, 100);
            }
            catch
            {
                // Ping may fail, but ARP table might still have the entry
            }

            // `-n` disables DNS reverse lookups so `arp` never hangs trying to
            // resolve the target IP. macOS uses `(1.2.3.4) at aa:bb:... on en0`,
            // Linux prints a table: `1.2.3.4   ether   aa:bb:...   C   eth0`.
            var startInfo = new ProcessStartInfo
            {
                FileName = "arp",
                Arguments = $"-n {ipAddress}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return null;
            }

            // Standard output is read fully before waiting so a full pipe cannot block the child
            // process; standard error is redirected but never read.
            string output = process.StandardOutput.ReadToEnd();
            // The exit wait is capped at one second and its result ignored, since the output has
            // already been read.
            process.WaitForExit(1000);

            return ParseArpOutput(output);
        }
        catch
        {
            return null;
        }
    }

    private static PhysicalAddress? ParseArpOutput(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return null;
        }

        // Locate the hardware-address token by looking for " at " or " ether "
        // anywhere in the output and parsing the next whitespace-delimited
        // token as the MAC. Works for both macOS (`at <mac>`) and Linux
        // (`ether   <mac>   C`) formats.
        if (output.Contains(" at "))
        {
            // Only the first " at " is used, so with several matching lines only the first address
            // is tried.
            int atIndex = output.IndexOf(" at ", StringComparison.OrdinalIgnoreCase);
            if (atIndex > 0)
            {
                string afterAt = output[(atIndex + 4)..];
                int spaceIndex = afterAt.IndexOf(' ');
                // With no following space the rest of the output, trimmed, becomes the token.
                string hardwareAddress = spaceIndex > 0 ? afterAt[..spaceIndex] : afterAt.Trim();
                string? normalizedMac = NormalizeMacAddress(hardwareAddress);
                if (normalizedMac != null)
                {
                    return PhysicalAddress.Parse(normalizedMac);
                }
            }
        }

        // Linux table row: the address follows the HWtype column " ether " after more column padding.
        if (output.Contains(" ether "))
        {
            int etherIndex = output.IndexOf(" ether ", StringComparison.OrdinalIgnoreCase);
            if (etherIndex > 0)
            {
                string afterEther = output[(etherIndex + 7)..].TrimStart();
                int spaceIndex = afterEther.IndexOf(' ');
                string hardwareAddress = spaceIndex > 0 ? afterEther[..spaceIndex] : afterEther.Trim();
                string? normalizedMac = NormalizeMacAddress(hardwareAddress);
                if (normalizedMac != null)
                {
                    return PhysicalAddress.Parse(normalizedMac);
                }
            }
        }

        return null;
    }

    private static string? NormalizeMacAddress(string mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
        {
            return null;
        }

        // Placeholder tokens such as incomplete or (none) mean no address is known yet.
        if (mac.Contains("incomplete", StringComparison.OrdinalIgnoreCase) ||
            mac.Contains("(none)", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string[] parts = mac.Split([':', '-'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 6)
        {
            return null;
        }

        // Padding turns single-digit groups like 0:1a:... into 00-1A-..., the dash-separated
        // upper-case form PhysicalAddress.Parse accepts.
        var normalizedParts = parts.Select(p => p.PadLeft(2, '0').ToUpperInvariant());
        return string.Join("-", normalizedParts);
    }

    public static PhysicalAddress? GetMacAddress(IPAddress ipAddress)
    {
        // Only IPv4 is supported; ARP has no meaning for IPv6 and SendARP takes a 32-bit address.
        if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
        {
            return null;
        }

        if (OperatingSystem.IsWindows())
        {
            return GetMacAddressWindows(ipAddress);
        }

        if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
        {
            return GetMacAddressUnix(ipAddress);
        }

        return null;
    }

    public static Task<PhysicalAddress?> GetMacAddressAsync(IPAddress ipAddress, CancellationToken cancellationToken = default)
    {
        // The lookup blocks on native calls or a child process, so it runs on the thread pool; the
        // token is checked only before start and cannot stop a lookup already running.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return GetMacAddress(ipAddress);
        }, cancellationToken);
    }
}
