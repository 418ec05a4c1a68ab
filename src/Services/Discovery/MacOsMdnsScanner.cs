using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// mDNS scanner implementation for macOS using the built-in dns-sd command.
/// Provides full service discovery with device type identification.
/// </summary>
[SupportedOSPlatform("macos")]
public class MacOsMdnsScanner : IMdnsScanner
{
    private readonly ILogger<MacOsMdnsScanner> _logger;
    /// <summary>
    /// The absolute path means dns-sd is not looked up through PATH.
    /// </summary>
    private const string DnsSdPath = "/usr/bin/dns-sd";
    
    // Quick timeouts for fast discovery
    private static readonly TimeSpan BrowseTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Every dns-sd call is killed at its timeout, and only what it printed by then gets parsed.
    /// Per instance, the worst case is LookupTimeout plus QueryTimeout, about 2 s. With 10 running
    /// in parallel, 40 instances take about 8 s after the 2 s browse.
    /// </summary>
    private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(1);
    
    // Service types to discover - comprehensive list for device type identification
    private static readonly string[] ServiceTypes = new[]
    {
        // Core network services
        "_http._tcp",
        "_https._tcp",
        "_smb._tcp",
        "_afpovertcp._tcp",
        "_ssh._tcp",
        "_rfb._tcp",  // VNC
        
        // Printers and scanners
        "_printer._tcp",
        "_ipp._tcp",
        
        // Media and streaming devices
        "_airplay._tcp",
        "_raop._tcp",
        "_googlecast._tcp",
        "_spotify-connect._tcp",
        "_sonos._tcp",
        "_roku._tcp",
        
        // Smart home and IoT
        "_homekit._tcp",
        "_hap._tcp",
        "_ecobee._tcp",
        "_nest._tcp",
        "_hue._tcp",
        "_matter._tcp",
        "_thread._tcp",
        "_kasa._tcp",
        "_amzn-wplay._tcp",
        "_matterc._udp",
        "_meshcop._udp",
        "_trel._udp",
        
        // Media sharing
        "_rtsp._tcp",
        "_daap._tcp",
        "_nfs._tcp",
        
        // Messaging
        "_mqtt._tcp",
        
        // Apple ecosystem
        "_companion-link._tcp",
        "_device-info._tcp"
    };

    public MacOsMdnsScanner(ILogger<MacOsMdnsScanner> logger)
    {
        _logger = logger;
    }

    public async Task<IEnumerable<IPAddress>> DiscoverAsync(
        CancellationToken cancellationToken = default)
    {
        var results = await DiscoverWithNamesAsync(cancellationToken).ConfigureAwait(false);
        // TryParse filters first so Parse cannot throw. Distinct compares by address value.
        return results.Where(d => IPAddress.TryParse(d.IpAddress, out _))
                      .Select(d => IPAddress.Parse(d.IpAddress))
                      .Distinct();
    }

    public async Task<IEnumerable<MdnsDeviceInfo>> DiscoverWithNamesAsync(
        CancellationToken cancellationToken = default)
    {
        // Entries are keyed by IP string. Every service found on the same address merges into one
        // device, and up to 10 resolutions may write concurrently.
        var results = new ConcurrentDictionary<string, MdnsDeviceInfo>();

        try
        {
            _logger.LogInformation("Starting macOS mDNS discovery with {Count} service types", ServiceTypes.Length);

            // First pass: browse all service types in parallel to find service instances
            var allInstances = (await Task.WhenAll(
                ServiceTypes.Select(async serviceType =>
                {
                    // All 32 service types are browsed at once, one dns-sd process each. The
                    // browse pass therefore takes about one BrowseTimeout in total, not 32 of
                    // them.
                    var output = await RunDnsSdAsync($"-B {serviceType}", BrowseTimeout, cancellationToken)
                        .ConfigureAwait(false);
                    return DnsSdOutputParser.ParseBrowseOutput(output).ToList();
                })
            ).ConfigureAwait(false)).SelectMany(x => x).ToList();

            _logger.LogInformation("dns-sd browse found {Count} service instances", allInstances.Count);
            
            if (allInstances.Count == 0)
            {
                _logger.LogWarning("No mDNS services found - is Bonjour working?");
                return Array.Empty<MdnsDeviceInfo>();
            }

            // Second pass: resolve each instance to get details
            await Parallel.ForEachAsync(
                allInstances,
                new ParallelOptions { MaxDegreeOfParallelism = 10, CancellationToken = cancellationToken },
                async (instance, token) =>
                {
                    try
                    {
                        await ProcessServiceInstanceAsync(instance, results, token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so Parallel.ForEachAsync stops scheduling work.
                        // The outer handler then swallows it, and the results gathered so far are
                        // still returned.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to process service instance {Name}", instance.InstanceName);
                    }
                }).ConfigureAwait(false);

            _logger.LogInformation("macOS mDNS discovery complete: {Count} devices found", results.Count);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("macOS mDNS discovery was cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "macOS mDNS discovery failed");
        }
        
        // Results come back on cancellation and on failure too, possibly partial. Callers never
        // see an OperationCanceledException from this method.
        return results.Values;
    }

    /// <summary>
    /// Each call runs a full discovery. The match is textual, so it needs the same string form as
    /// the parsed address.
    /// </summary>
    public async Task<MdnsDeviceInfo?> EnrichDeviceAsync(
        IPAddress ip,
        CancellationToken cancellationToken = default)
    {
        // macOS discovery is fast enough that we can just discover all and filter
        var devices = await DiscoverWithNamesAsync(cancellationToken).ConfigureAwait(false);
        var ipStr = ip.ToString();
        // Results are keyed by IP string, so at most one entry can match.
        return devices.FirstOrDefault(d => d.IpAddress == ipStr);
    }

    /// <summary>
    /// Performs a direct mDNS reverse lookup using dns-sd -Q with a PTR query.
    /// This queries .in-addr.arpa directly to find the .local hostname for an IP.
    /// </summary>
    /// <param name="ip">The IP address to look up.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The .local hostname if found, null otherwise.</returns>
    public async Task<string?> MdnsReverseLookupAsync(
        IPAddress ip,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var ipStr = ip.ToString();
            
            // Convert IP to reverse DNS format (in-addr.arpa)
            // Example: 192.168.1.1 -> 1.1.168.192.in-addr.arpa
            var octets = ipStr.Split('.');
            // Anything that does not split into exactly four dot-separated parts gets no lookup. A
            // typical IPv6 address is one example.
            if (octets.Length != 4)
            {
                _logger.LogDebug("Invalid IP address format for mDNS reverse lookup: {IP}", ip);
                return null;
            }
            
            var reverseName = $"{octets[3]}.{octets[2]}.{octets[1]}.{octets[0]}.in-addr.arpa";
            
            // Build dns-sd command: query PTR record
            var arguments = $"-Q {reverseName} PTR";
            
            // Run the query with timeout
            var output = await RunDnsSdAsync(arguments, QueryTimeout, cancellationToken)
                .ConfigureAwait(false);
            
            // Parse the output using shared parser
            var hostname = DnsSdOutputParser.ParsePtrQueryOutput(output);
            
            if (!string.IsNullOrEmpty(hostname))
            {
                _logger.LogDebug("mDNS reverse lookup: {IP} -> {Hostname}", ip, hostname);
                return hostname;
            }
            
            _logger.LogDebug("mDNS reverse lookup: no hostname found for {IP}", ip);
            return null;
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("mDNS reverse lookup cancelled for {IP}", ip);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "mDNS reverse lookup failed for {IP}", ip);
            return null;
        }
    }

    /// <summary>
    /// Processes a discovered service instance by resolving it to get IP and TXT records.
    /// </summary>
    private async Task ProcessServiceInstanceAsync(
        DnsSdOutputParser.ServiceInstance instance,
        ConcurrentDictionary<string, MdnsDeviceInfo> results,
        CancellationToken cancellationToken)
    {
        // Resolve the service instance to get hostname and port
        var lookupArgs = $"-L \"{instance.InstanceName}\" {instance.ServiceType} {instance.Domain}";
        var lookupOutput = await RunDnsSdAsync(lookupArgs, LookupTimeout, cancellationToken)
            .ConfigureAwait(false);
        
        // Parse lookup output using shared parser
        var lookup = DnsSdOutputParser.ParseLookupOutput(lookupOutput);
        // The port stays 0 when lookup fails. A later merge takes the first non-zero port.
        int port = 0;
        string? hostname;
        Dictionary<string, string> properties;
        
        if (lookup.HasValue)
        {
            hostname = lookup.Value.Hostname;
            port = lookup.Value.Port;
            // The TXT records are copied into a case-insensitive dictionary, so the _raop_room key
            // and merged keys ignore case.
            properties = new Dictionary<string, string>(lookup.Value.TxtRecords, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            // Fallback: derive hostname from instance name
            // This is best-effort - we'll try to query for the hostname directly
            hostname = DeriveHostnameFromInstanceName(instance.InstanceName);
            properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _logger.LogDebug("Lookup failed for {Name}, trying derived hostname {Host}", instance.InstanceName, hostname);
        }
        
        // Derivation returns null for RINCON and MAC-like names, so those instances are dropped.
        if (string.IsNullOrEmpty(hostname))
        {
            _logger.LogDebug("No hostname for {Name}", instance.InstanceName);
            return;
        }

        // Query to get the IP address using shared parser
        var queryArgs = $"-Q {hostname} A";
        var queryOutput = await RunDnsSdAsync(queryArgs, QueryTimeout, cancellationToken)
            .ConfigureAwait(false);
        
        var ip = DnsSdOutputParser.ParseQueryOutput(queryOutput);

        if (ip == null)
        {
            _logger.LogDebug("No IP for hostname {Host}", hostname);
            return;
        }

        string ipStr = ip.ToString();
        string serviceType = instance.ServiceType;
        
        // For AirPlay RAOP devices, the instance name often contains room names
        // e.g., "57AA81D404B2@Bedroom._raop._tcp" -> "Bedroom" is the Sonos room name
        // e.g., "Bedroom._airplay._tcp" -> "Bedroom" is the AirPlay receiver name
        var roomName = ExtractRoomName(instance.InstanceName, serviceType);
        if (!string.IsNullOrEmpty(roomName))
        {
            // TryAdd keeps a _raop_room value that already came from the TXT records.
            properties.TryAdd("_raop_room", roomName);
        }
        
        // Use room name as device name if found, otherwise use instance name
        var deviceName = roomName ?? instance.InstanceName;
        
        // Create device info
        var deviceInfo = new MdnsDeviceInfo(
            ipStr,
            deviceName,
            serviceType,
            port,
            properties);

        // Merge with existing entry or add new
        results.AddOrUpdate(ipStr, deviceInfo, (_, existing) => MergeDeviceInfo(existing, deviceInfo));
        
        _logger.LogDebug("Resolved {Name} -> {IP} via {Host}", instance.InstanceName, ipStr, hostname);
    }

    /// <summary>
    /// Derives a probable .local hostname from an mDNS instance name.
    /// Used as a fallback when dns-sd -L doesn't return results.
    /// Most devices use "FriendlyName.local" where spaces become "-".
    /// </summary>
    private static string? DeriveHostnameFromInstanceName(string instanceName)
    {
        // Only the characters listed below are removed. Dots and other characters pass through
        // unchanged. For example, "Kid's Room (2)" becomes "Kids-Room-2.local".
        if (string.IsNullOrEmpty(instanceName))
            return null;

        // Skip instance names with suspicious patterns (likely internal identifiers)
        // Sonos RINCON devices and similar
        if (instanceName.Contains("RINCON_") || IsLikelyMacAddress(instanceName))
            return null;

        // Convert friendly name to probable hostname
        // "Living Room" -> "Living-Room.local"
        // "MED7320CCAATCG" -> "MED7320CCAATCG.local"
        
        // Remove special characters and replace spaces with dashes
        var friendlyHostname = instanceName
            .Replace("'", "")
            .Replace("\u2019", "")
            .Replace("\u2018", "")
            .Replace(" ", "-")
            .Replace("(", "")
            .Replace(")", "");
        
        // Collapse multiple dashes
        while (friendlyHostname.Contains("--"))
            friendlyHostname = friendlyHostname.Replace("--", "-");
        
        // Trim dashes from edges
        friendlyHostname = friendlyHostname.Trim('-');
        
        // A name made only of quotes, parentheses, spaces or dashes ends up empty here.
        if (string.IsNullOrEmpty(friendlyHostname))
            return null;
        
        return $"{friendlyHostname}.local";
    }

    /// <summary>
    /// Merges a new device info into an existing one, keeping the best data.
    /// </summary>
    private MdnsDeviceInfo MergeDeviceInfo(MdnsDeviceInfo existing, MdnsDeviceInfo newInfo)
    {
        // Combine service types (comma-separated)
        var existingTypes = existing.ServiceType?.Split(", ", StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
        // The type list is split on the same ", " separator that Join uses. Repeated merges
        // therefore don't duplicate types. For example, "_http._tcp, _ipp._tcp" merged with
        // "_ipp._tcp" stays "_http._tcp, _ipp._tcp".
        var newTypes = newInfo.ServiceType?.Split(", ", StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
        var allTypes = existingTypes.Concat(newTypes).Distinct();
        var mergedType = string.Join(", ", allTypes);

        // Merge properties (existing values win, new keys are added)
        var mergedProps = new Dictionary<string, string>(existing.Properties, StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in newInfo.Properties)
        {
            mergedProps.TryAdd(kvp.Key, kvp.Value);
        }

        // Pick the better device name from candidates
        var betterName = SelectBetterName(existing.DeviceName, newInfo.DeviceName);
        
        _logger.LogDebug("Merging mDNS devices for {IP}: existing='{Existing}', new='{New}', selected='{Selected}'",
            existing.IpAddress, existing.DeviceName, newInfo.DeviceName, betterName);

        // betterName is null only when both names are empty.
        return new MdnsDeviceInfo(
            existing.IpAddress,
            betterName ?? existing.DeviceName,
            mergedType,
            existing.Port > 0 ? existing.Port : newInfo.Port,
            mergedProps);
    }

    /// <summary>
    /// Selects the better device name from two candidates based on friendliness score.
    /// </summary>
    private static string? SelectBetterName(string? existing, string? newName)
    {
        if (string.IsNullOrEmpty(existing)) return newName;
        if (string.IsNullOrEmpty(newName)) return existing;
        
        // Score names to find the most human-friendly one
        var existingScore = ScoreNameFriendliness(existing);
        var newScore = ScoreNameFriendliness(newName);
        
        // On a tie the existing name is kept. Merge order follows parallel completion order, so
        // tied names may differ between runs.
        return newScore > existingScore ? newName : existing;
    }

    /// <summary>
    /// Scores a device name for friendliness (higher = more human-readable).
    /// Prefers names with spaces, letters, and room words.
    /// Penalizes serial numbers, raw identifiers, and MAC addresses.
    /// </summary>
    private static int ScoreNameFriendliness(string name)
    {
        if (string.IsNullOrEmpty(name)) return 0;
        
        // The base of 100 keeps any non-empty name above an empty one (0) unless penalties apply.
        // For example, "Living Room" scores 100+100+50+30 = 280. "752064816514" scores
        // 100-200-150-150 = -400, because it is all digits, has more than six digits, and is 12
        // hex characters.
        int score = 100; // Start with base score for any non-empty name
        
        // Penalize names that are just numbers (serial numbers)
        if (name.All(char.IsDigit)) score -= 200;
        
        // Penalize names where digits outnumber letters
        int digitCount = name.Count(char.IsDigit);
        int letterCount = name.Count(char.IsLetter);
        // Both conditions are required. "Unit 1234567" has 7 digits but only 4 letters and is
        // penalised. "ab12" is not.
        if (digitCount > 6 && digitCount > letterCount) score -= 150;
        
        // Penalize names that look like MAC addresses or hex codes
        if (IsLikelyMacAddress(name)) score -= 150;
        
        // Penalize names with "RINCON_" prefix (Sonos internal IDs)
        if (name.StartsWith("RINCON_", StringComparison.OrdinalIgnoreCase)) score -= 100;
        
        // Penalize names with "Sonos-" prefix (raw IDs without room name)
        if (name.StartsWith("Sonos-", StringComparison.OrdinalIgnoreCase)) score -= 100;
        
        // Penalize names with "ESP_" prefix (IoT identifiers)
        if (name.StartsWith("ESP_", StringComparison.OrdinalIgnoreCase)) score -= 100;
        
        // Boost names containing common room/location words
        if (new[] { "bedroom", "living", "kitchen", "bathroom", "office", "garage", "basement", 
                    "home", "room" }
            .Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase))) score += 100;
        
        // Boost names with spaces (proper friendly names like "Living Room")
        if (name.Contains(' ')) score += 50;
        
        // Boost names with more letters than digits
        if (letterCount > digitCount) score += 30;
        
        return score;
    }


    /// <summary>
    /// Extracts the room name from an mDNS instance name.
    /// Handles patterns like:
    /// - "57AA81D404B2@Bedroom" -> "Bedroom" (RAOP with Sonos speaker ID@room)
    /// - "Bedroom._airplay._tcp" -> "Bedroom" (AirPlay receiver named after room)
    /// - "Living Room" -> "Living Room" (direct room name)
    /// </summary>
    private static string? ExtractRoomName(string instanceName, string serviceType)
    {
        if (string.IsNullOrEmpty(instanceName))
            return null;

        // Pattern 1: "SpeakerID@RoomName" (Sonos RAOP)
        // The @ symbol separates the speaker ID from the room name
        var atIndex = instanceName.IndexOf('@');
        // The '@' must have at least one character on each side. For example, "@Bedroom" and
        // "Speaker@" both fall through.
        if (atIndex > 0 && atIndex < instanceName.Length - 1)
        {
            var roomPart = instanceName[(atIndex + 1)..];
            if (!string.IsNullOrWhiteSpace(roomPart) && 
                !roomPart.Contains("RINCON") && 
                !IsLikelyMacAddress(roomPart) &&
                roomPart.Length <= 50)
            {
                return roomPart;
            }
        }

        // Pattern 2: Direct room name for AirPlay or other services
        // These typically have the device name as the room name
        // But we need to filter out internal IDs and MAC addresses
        if (serviceType.Contains("_airplay") || serviceType.Contains("_spotify"))
        {
            // If it doesn't look like an internal ID (RINCON, MAC, serial), it's probably a room name
            if (!instanceName.Contains("RINCON_") && 
                !instanceName.StartsWith("sonosRINCON") &&
                !IsLikelyMacAddress(instanceName) &&
                !IsLikelySerialNumber(instanceName) &&
                instanceName.Length <= 50)
            {
                return instanceName;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks if a string looks like a serial number or internal device ID.
    /// Treats all-digit strings of 8+ chars as serial numbers.
    /// Example: 752064816514
    /// </summary>
    private static bool IsLikelySerialNumber(string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        
        // Digit strings of 7 or fewer characters are not treated as serials.
        if (value.Length >= 8)
        {
            // All digits (like "752064816514")
            if (value.All(char.IsDigit)) return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// Checks if a string looks like a MAC address (with or without separators).
    /// Matches patterns like "AABBCCDDEEFF" or "AA:BB:CC:DD:EE:FF".
    /// </summary>
    private static bool IsLikelyMacAddress(string value)
    {
        // 12 hex chars without separators
        if (value.Length == 12 && value.All(c => "0123456789ABCDEFabcdef".Contains(c)))
            return true;
        
        // 17 chars with colons/hyphens (AA:BB:CC:DD:EE:FF)
        if (value.Length == 17 && (value.Contains(':') || value.Contains('-')))
            return true;
            
        return false;
    }

    /// <summary>
    /// Runs dns-sd command and captures output with timeout.
    /// </summary>
    private async Task<string> RunDnsSdAsync(
        string arguments,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var output = new System.Text.StringBuilder();
        
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = DnsSdPath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            process.OutputDataReceived += (_, e) =>
            {
                // A null Data marks the end of the stream.
                if (e.Data != null) output.AppendLine(e.Data);
            };

            process.Start();
            // Reading must begin after Start. Lines printed before the kill are kept.
            process.BeginOutputReadLine();

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);

            try
            {
                // Only the timeout is swallowed here. Caller cancellation passes the filter and
                // also escapes the outer catch. In both cases the finally block kills the process
                // first.
                await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Timeout - kill process
            }
            finally
            {
                if (!process.HasExited)
                {
                    // The process can exit between the HasExited check and Kill, which raises
                    // InvalidOperationException.
                    try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "dns-sd command failed: {Args}", arguments);
        }

        // If the process could not start, this is an empty string, and the parsers receive empty
        // input.
        return output.ToString();
    }
}
