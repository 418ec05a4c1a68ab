/*
 * Picks the first vendor profile whose CanHandle accepts a device's sysObjectID or sysDescr, then
 * hands extended SNMP polling to that profile. Profiles are tried in the order the injected
 * sequence yields them, so that order decides which profile wins when several match.
 * GetExtendedDataAsync runs FindProfile and then the profile's own query. Any exception from the
 * profile becomes a logged warning and a null result, so callers get null both when no profile
 * matches and when polling fails.
 */
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.SNMP;

/// <summary>
/// Registry that auto-detects vendor and enriches with vendor-specific SNMP data.
/// </summary>
public class SnmpProfileRegistry : ISnmpProfileRegistry
{
    private readonly List<ISnmpVendorProfile> _profiles;
    private readonly ILogger<SnmpProfileRegistry> _logger;

    /// <summary>
    /// Creates a new SnmpProfileRegistry with all registered profiles.
    /// </summary>
    public SnmpProfileRegistry(
        IEnumerable<ISnmpVendorProfile> profiles,
        ILogger<SnmpProfileRegistry> logger)
    {
        // The sequence is materialized once, so it is enumerated a single time and the order
        // FindProfile walks stays fixed.
        _profiles = profiles.ToList();
        _logger = logger;

        _logger.LogInformation(
            "SNMP Profile Registry initialized with {Count} profiles: {Names}",
            _profiles.Count,
            string.Join(", ", _profiles.Select(p => p.DisplayName)));
    }

    /// <inheritdoc />
    public IReadOnlyList<ISnmpVendorProfile> Profiles => _profiles.AsReadOnly();

    /// <inheritdoc />
    public ISnmpVendorProfile? FindProfile(string? sysObjectId, string? sysDescr)
    {
        // Matching is skipped only when both identifiers are null or empty, so a profile may still
        // be asked with one of them null.
        if (string.IsNullOrEmpty(sysObjectId) && string.IsNullOrEmpty(sysDescr))
            return null;

        foreach (var profile in _profiles)
        {
            if (profile.CanHandle(sysObjectId, sysDescr))
            {
                _logger.LogDebug(
                    "Found matching SNMP profile '{Profile}' for sysObjectId={OID}",
                    profile.DisplayName, sysObjectId);
                return profile;
            }
        }

        return null;
    }

    /// <inheritdoc />
    public async Task<VendorSnmpData?> GetExtendedDataAsync(
        string ipAddress,
        SnmpDeviceInfo basicInfo,
        CancellationToken ct = default)
    {
        var profile = FindProfile(basicInfo.SysObjectId, basicInfo.SysDescr);
        if (profile == null)
            return null;

        _logger.LogInformation(
            "Using SNMP profile '{Profile}' for {IP}",
            profile.DisplayName, ipAddress);

        try
        {
            var result = await profile.GetExtendedDataAsync(ipAddress, basicInfo, ct)
                .ConfigureAwait(false);

            if (result.MemberDevices.Count > 0)
            {
                _logger.LogInformation(
                    "Profile '{Profile}' discovered {Count} member devices from {IP}",
                    profile.DisplayName, result.MemberDevices.Count, ipAddress);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to get extended SNMP data using profile '{Profile}' from {IP}",
                profile.DisplayName, ipAddress);
            // Cancellation through ct is also caught here, so a cancelled poll yields null instead
            // of throwing.
            return null;
        }
    }
}
