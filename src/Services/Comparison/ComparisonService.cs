/*
 * Reconciles three views of the network, keyed by normalized MAC address: devices seen by a scan,
 * DHCP reservations, and documented devices. CompareAsync indexes each source by MAC and walks the
 * union of those MACs. For each MAC, AnalyzeResult assigns a status and discrepancy list based on
 * which sources are present and whether their IP addresses agree, then the profile service is
 * asked for a match and the allocation service for a suggested name. GetSummary, FilterByStatus
 * and GetNeedingAttention work on the resulting list afterwards, and NormalizeMacAddress is the
 * rule that decides when two MACs are the same device.
 */
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Models.Comparison;
using Perceptron.Models.Documentation;
using Perceptron.Models.Firewall;
using Perceptron.Services.IPAM;

namespace Perceptron.Services.Comparison;

/// <summary>
/// Service for comparing scanned devices against reservations and documentation.
/// </summary>
public class ComparisonService : IComparisonService
{
    private readonly IDeviceProfileService _profileService;
    private readonly IIpAllocationService _allocationService;
    private readonly ILogger<ComparisonService> _logger;

    public ComparisonService(
        IDeviceProfileService profileService,
        IIpAllocationService allocationService,
        ILogger<ComparisonService> logger)
    {
        _profileService = profileService;
        _allocationService = allocationService;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<List<DeviceComparisonResult>> CompareAsync(
        IEnumerable<Device> scannedDevices,
        IEnumerable<DhcpReservation> reservations,
        IEnumerable<DocumentedDevice> documentedDevices)
    {
        // Keyed by MAC so each address yields one result; because the loop below walks a set of
        // distinct MACs, each key is written exactly once.
        var results = new Dictionary<string, DeviceComparisonResult>(StringComparer.OrdinalIgnoreCase);

        // Index all data sources by MAC address (normalized)
        // Handle duplicate MAC addresses by taking the most recently seen device
        // This can happen with VPN adapters or multiple network interfaces
        var scanByMac = scannedDevices
            .Where(d => !string.IsNullOrEmpty(d.MacAddress))
            .GroupBy(d => NormalizeMacAddress(d.MacAddress))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(d => d.LastSeen).First());
        
        // Reservations and documented devices that share a normalized MAC (a device documented
        // twice, say) are grouped too, the first listed kept.
        var reservationsByMac = reservations
            .Where(r => !string.IsNullOrEmpty(r.MacAddress))
            .GroupBy(r => NormalizeMacAddress(r.MacAddress))
            .ToDictionary(g => g.Key, g => g.First());
        
        var docsByMac = documentedDevices
            .Where(d => !string.IsNullOrEmpty(d.MacAddress))
            .GroupBy(d => NormalizeMacAddress(d.MacAddress))
            .ToDictionary(g => g.Key, g => g.First());

        // Get all unique MAC addresses
        var allMacs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The union covers MACs known to any source, so a reservation or document with no scanned
        // device still gets its own result.
        foreach (var mac in scanByMac.Keys) allMacs.Add(mac);
        foreach (var mac in reservationsByMac.Keys) allMacs.Add(mac);
        foreach (var mac in docsByMac.Keys) allMacs.Add(mac);

        _logger.LogInformation("Comparing {Total} unique MAC addresses: {Scanned} scanned, {Reserved} reserved, {Documented} documented",
            allMacs.Count, scanByMac.Count, reservationsByMac.Count, docsByMac.Count);

        // Build comparison results
        foreach (var mac in allMacs)
        {
            // TryGetValue leaves the out variable null when the MAC is missing from that source,
            // and AnalyzeResult reads exactly those nulls to choose a status.
            scanByMac.TryGetValue(mac, out var scanned);
            reservationsByMac.TryGetValue(mac, out var reservation);
            docsByMac.TryGetValue(mac, out var doc);

            var result = new DeviceComparisonResult
            {
                MacAddress = mac,
                ScannedDevice = scanned,
                Reservation = reservation,
                DocumentedDevice = doc
            };

            // Determine status
            AnalyzeResult(result);

            // Try to match device profile for scanned devices
            if (scanned != null)
            {
                // Profiles are matched one device at a time, awaited inside the loop, so
                // comparison time grows with the number of scanned devices; MACs with no scanned
                // device skip matching entirely.
                var profile = await _profileService.MatchDeviceAsync(scanned).ConfigureAwait(false);
                if (profile != null)
                {
                    result.MatchedProfile = profile;
                    // A suggested name is produced only when a profile matched; otherwise
                    // SuggestedName is left unset by this method.
                    result.SuggestedName = _allocationService.GenerateSuggestedName(scanned, profile);
                }
            }

            results[mac] = result;
        }

        return results.Values.ToList();
    }

    /// <inheritdoc />
    public ComparisonSummary GetSummary(IEnumerable<DeviceComparisonResult> results)
    {
        // Materialized once because the initializer below enumerates the results nine times, and a
        // lazy sequence would otherwise be re-run for each count.
        var resultsList = results.ToList();
        return new ComparisonSummary
        {
            TotalDevices = resultsList.Count,
            OkCount = resultsList.Count(r => r.Status == ComparisonStatus.Ok),
            NoReservationCount = resultsList.Count(r => r.Status == ComparisonStatus.NoReservation),
            NotDocumentedCount = resultsList.Count(r => r.Status == ComparisonStatus.NotDocumented),
            IpMismatchCount = resultsList.Count(r => r.Status == ComparisonStatus.IpMismatch),
            NewDeviceCount = resultsList.Count(r => r.Status == ComparisonStatus.NewDevice),
            StaleCount = resultsList.Count(r => r.Status == ComparisonStatus.Stale),
            ScannedCount = resultsList.Count(r => r.ScannedDevice != null),
            ReservationCount = resultsList.Count(r => r.Reservation != null),
            DocumentedCount = resultsList.Count(r => r.DocumentedDevice != null),
            ComparedAt = DateTime.UtcNow
        };
    }

    /// <inheritdoc />
    public IEnumerable<DeviceComparisonResult> FilterByStatus(
        IEnumerable<DeviceComparisonResult> results,
        params ComparisonStatus[] statuses)
    {
        // A set makes each membership test constant time; with no statuses passed nothing matches,
        // and the Where is lazy, so results is enumerated only when the caller iterates.
        var statusSet = new HashSet<ComparisonStatus>(statuses);
        return results.Where(r => statusSet.Contains(r.Status));
    }

    /// <inheritdoc />
    public IEnumerable<DeviceComparisonResult> GetNeedingAttention(IEnumerable<DeviceComparisonResult> results)
    {
        // Whether a result needs attention is decided by its own NeedsAttention property, not by a
        // status check here.
        return results.Where(r => r.NeedsAttention);
    }

    /// <inheritdoc />
    public string NormalizeMacAddress(string macAddress)
    {
        // Null or empty input becomes an empty string, so two missing MACs compare as equal in
        // MacAddressesMatch.
        if (string.IsNullOrEmpty(macAddress))
            return string.Empty;

        // Remove common separators and convert to uppercase
        var normalized = macAddress
            .Replace(":", "")
            .Replace("-", "")
            .Replace(".", "")
            .ToUpperInvariant();

        // Format as XX:XX:XX:XX:XX:XX
        if (normalized.Length == 12)
        {
            // For example "aa-bb-cc-dd-ee-ff" and "aabb.ccdd.eeff" both strip to "AABBCCDDEEFF"
            // (12 characters) and come out as "AA:BB:CC:DD:EE:FF", so hyphen, colon and dotted
            // forms share one key.
            return string.Join(":",
                normalized.Substring(0, 2),
                normalized.Substring(2, 2),
                normalized.Substring(4, 2),
                normalized.Substring(6, 2),
                normalized.Substring(8, 2),
                normalized.Substring(10, 2));
        }

        // Return as-is if not standard length
        return macAddress.ToUpperInvariant();
    }

    /// <inheritdoc />
    public bool MacAddressesMatch(string mac1, string mac2)
    {
        // Equality is an exact string comparison of the normalized forms; an address that does not
        // strip to 12 characters keeps its original separators, so "ab:cd" and "ab-cd" do not
        // match.
        return NormalizeMacAddress(mac1) == NormalizeMacAddress(mac2);
    }

    #region Private Methods

    /// <summary>
    /// Analyzes a comparison result to determine status and discrepancies.
    /// </summary>
    private void AnalyzeResult(DeviceComparisonResult result)
    {
        var discrepancies = new List<string>();

        // Which of the three sources is present selects one branch below; a MAC arriving from
        // CompareAsync always has at least one source, since it came from one of the three
        // indexes.
        bool hasScanned = result.ScannedDevice != null;
        bool hasReservation = result.Reservation != null;
        bool hasDocumented = result.DocumentedDevice != null;

        _logger.LogDebug("Analyzing device {Mac}: hasScanned={Scanned}, hasReservation={Reserved}, hasDocumented={Doc}",
            result.MacAddress, hasScanned, hasReservation, hasDocumented);

        // All three present - check if they match
        if (hasScanned && hasReservation && hasDocumented)
        {
            var scannedIp = result.ScannedDevice!.IpAddress;
            var reservedIp = result.Reservation!.IpAddress;
            var docIp = result.DocumentedDevice!.IpAddress;

            // Check IP addresses match
            if (scannedIp == reservedIp && reservedIp == docIp)
            {
                result.Status = ComparisonStatus.Ok;
            }
            else
            {
                result.Status = ComparisonStatus.IpMismatch;
                if (scannedIp != reservedIp)
                    discrepancies.Add($"Scanned IP ({scannedIp}) differs from reserved IP ({reservedIp})");
                if (scannedIp != docIp)
                    discrepancies.Add($"Scanned IP ({scannedIp}) differs from documented IP ({docIp})");
                if (reservedIp != docIp)
                    discrepancies.Add($"Reserved IP ({reservedIp}) differs from documented IP ({docIp})");
            }
        }
        // Scanned and Reservation but not Documented
        else if (hasScanned && hasReservation && !hasDocumented)
        {
            // A matching IP gives NotDocumented with one discrepancy; a differing IP takes
            // precedence as IpMismatch and still records the missing documentation.
            if (result.ScannedDevice!.IpAddress == result.Reservation!.IpAddress)
            {
                result.Status = ComparisonStatus.NotDocumented;
                discrepancies.Add("Device is not in documentation");
            }
            else
            {
                result.Status = ComparisonStatus.IpMismatch;
                discrepancies.Add($"Scanned IP ({result.ScannedDevice.IpAddress}) differs from reserved IP ({result.Reservation.IpAddress})");
                discrepancies.Add("Device is not in documentation");
            }
        }
        // Scanned and Documented but no Reservation
        else if (hasScanned && !hasReservation && hasDocumented)
        {
            var ipMatches = result.ScannedDevice!.IpAddress == result.DocumentedDevice!.IpAddress;
            // Status is NoReservation whether or not the IPs agree; a disagreement only adds a
            // second discrepancy.
            result.Status = ComparisonStatus.NoReservation;
            discrepancies.Add("No DHCP reservation exists");
            
            if (!ipMatches)
            {
                discrepancies.Add($"Scanned IP ({result.ScannedDevice.IpAddress}) differs from documented IP ({result.DocumentedDevice.IpAddress})");
            }
        }
        // Only scanned - new device
        else if (hasScanned && !hasReservation && !hasDocumented)
        {
            result.Status = ComparisonStatus.NewDevice;
            discrepancies.Add("New device discovered");
            discrepancies.Add("No DHCP reservation");
            discrepancies.Add("Not in documentation");
        }
        // Reservation/Doc but not scanned - stale
        // Note: Catches reservation-only, documented-only, and reservation+doc combinations
        else if (!hasScanned && (hasReservation || hasDocumented))
        {
            // No IP comparison is made here, because without a scanned device there is no observed
            // address to check.
            result.Status = ComparisonStatus.Stale;
            discrepancies.Add("Device not seen in current scan (offline or removed)");
        }
        // Only scanned without reservation and not documented
        else if (hasScanned)
        {
            // Already covered by NewDevice case above, but included for completeness
            result.Status = ComparisonStatus.Unmanaged;
            discrepancies.Add("Device has no reservation and is not documented");
        }

        result.Discrepancies = discrepancies;
        
        _logger.LogDebug("Device {Mac} -> Status={Status}, Discrepancies={Count}",
            result.MacAddress, result.Status, discrepancies.Count);
    }

    #endregion
}
