/*
 * Resolves an IP address to a hostname by reverse DNS, returning null instead of throwing when no
 * name is found. ReverseLookupAsync makes one attempt through TryLookupAsync. If that gives
 * nothing, it waits RetryDelay and tries once more. Each attempt runs under its own timeout and
 * trims one common home-network suffix from the name it gets.
 */
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Performs reverse DNS lookups to resolve IP addresses to hostnames.
/// </summary>
public class DnsLookupService : IDnsLookupService
{
    private readonly ILogger<DnsLookupService> _logger;
    /// <summary>
    /// Applies per attempt. A lookup that fails both times can take about 12 seconds: 5 for the
    /// first attempt, the 2-second delay, then 5 more.
    /// </summary>
    private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(5);

    public DnsLookupService(ILogger<DnsLookupService> logger)
    {
        _logger = logger;
    }

    public async Task<string?> ReverseLookupAsync(IPAddress ip, CancellationToken cancellationToken = default)
    {
        // Try first lookup
        var result = await TryLookupAsync(ip, cancellationToken).ConfigureAwait(false);
        if (result != null)
            return result;

        // Retry once for transient failures (Wi-Fi devices entering power save mode)
        try
        {
            // The delay is the only step here that lets cancellation escape, since TryLookupAsync
            // catches its own, and cancelling during it returns null.
            await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
            return await TryLookupAsync(ip, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    private async Task<string?> TryLookupAsync(IPAddress ip, CancellationToken cancellationToken)
    {
        try
        {
            // The lookup ends at whichever comes first, the caller's cancellation or the
            // five-second timeout. The linked source is disposed when the method leaves its scope.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(LookupTimeout);

            var hostEntry = await Dns.GetHostEntryAsync(ip.ToString(), cts.Token).ConfigureAwait(false);

            // A resolver can return the address itself as the name, and that is treated as no
            // result.
            if (!string.IsNullOrEmpty(hostEntry.HostName) && hostEntry.HostName != ip.ToString())
            {
                var hostname = hostEntry.HostName;
                hostname = StripRedundantSuffix(hostname);
                _logger.LogDebug("DNS resolved {IP} to {Hostname}", ip, hostname);
                return hostname;
            }
        }
        catch (SocketException ex)
        {
            _logger.LogDebug(ex, "DNS lookup failed for {IP}", ip);
        }
        catch (OperationCanceledException)
        {
            // A cancellation by the caller also lands here and is logged as a timeout.
            _logger.LogDebug("DNS lookup timed out for {IP}", ip);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "DNS lookup error for {IP}", ip);
        }

        return null;
    }

    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    private static readonly string[] RedundantSuffixes = { ".local", ".home", ".lan", ".localdomain", ".internal", ".home.arpa" };

    private static string StripRedundantSuffix(string hostname)
    {
        // Only the first suffix that matches, in array order, is removed, and only once: "nas.LAN"
        // becomes "nas", "printer.home.arpa" becomes "printer", and "pc.lan.local" becomes
        // "pc.lan".
        foreach (var suffix in RedundantSuffixes)
        {
            if (hostname.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return hostname[..^suffix.Length];
        }
        return hostname;
    }
}
