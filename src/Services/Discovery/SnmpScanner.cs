/*
 * Queries a host's SNMP agent for five standard MIB-2 system values (description, object ID,
 * uptime, name, location) and turns the reply into an SnmpDeviceInfo. GetSystemInfoAsync reads the
 * enabled flag and default credentials from the settings service, then sends one GET, either
 * through the blocking community-based Messenger.Get for v1/v2c or through GetV3Async for v3.
 * Cancellation reaches the caller; timeouts and other failures become null. IsSnmpAvailableAsync
 * only reports whether that query produced a result.
 */
using System.Net;
using Lextm.SharpSnmpLib.Messaging;
using Microsoft.Extensions.Logging;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// SNMP scanner using SharpSnmpLib.
/// </summary>
public class SnmpScanner : ISnmpScanner
{
    private readonly ISnmpSettingsService _settingsService;
    private readonly ILogger<SnmpScanner> _logger;

    /// <summary>
    /// TimeoutMs goes to each blocking library call separately, so a v3 query, which makes two
    /// round trips, can wait up to twice this long.
    /// </summary>
    private const int SnmpPort = 161;
    private const int TimeoutMs = 2000;

    // OIDs as ObjectIdentifier
    private static readonly Lextm.SharpSnmpLib.ObjectIdentifier SysDescrOid = new("1.3.6.1.2.1.1.1.0");
    private static readonly Lextm.SharpSnmpLib.ObjectIdentifier SysObjectIdOid = new("1.3.6.1.2.1.1.2.0");
    private static readonly Lextm.SharpSnmpLib.ObjectIdentifier SysUpTimeOid = new("1.3.6.1.2.1.1.3.0");
    private static readonly Lextm.SharpSnmpLib.ObjectIdentifier SysNameOid = new("1.3.6.1.2.1.1.5.0");
    private static readonly Lextm.SharpSnmpLib.ObjectIdentifier SysLocationOid = new("1.3.6.1.2.1.1.6.0");

    public SnmpScanner(ISnmpSettingsService settingsService, ILogger<SnmpScanner> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
    }

    public async Task<SnmpDeviceInfo?> GetSystemInfoAsync(string ipAddress, CancellationToken ct = default)
    {
        // When SNMP is disabled in settings, no packet is sent and the result is null, the same
        // value a silent host produces, so callers cannot tell the two apart.
        if (!_settingsService.IsSnmpEnabled)
        {
            return null;
        }

        try
        {
            var credentials = _settingsService.GetDefaultCredentials();
            // IPAddress.Parse throws for a host name or malformed text, and the general catch
            // below turns that into null; no name resolution is attempted.
            var endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), SnmpPort);

            var oids = new List<Lextm.SharpSnmpLib.Variable>
            {
                new(SysDescrOid),
                new(SysObjectIdOid),
                new(SysUpTimeOid),
                new(SysNameOid),
                new(SysLocationOid)
            };

            IList<Lextm.SharpSnmpLib.Variable> result;

            if (credentials.Version == SnmpVersion.V3)
            {
                result = await GetV3Async(endpoint, credentials, oids, ct).ConfigureAwait(false);
            }
            else
            {
                // V1 or V2c
                var community = new Lextm.SharpSnmpLib.OctetString(credentials.CommunityString ?? "public");
                var version = credentials.Version == SnmpVersion.V1
                    ? Lextm.SharpSnmpLib.VersionCode.V1
                    : Lextm.SharpSnmpLib.VersionCode.V2;

                // The library call blocks, so it runs on the thread pool. The token only stops the
                // task from starting; once running, the call ends by reply or by TimeoutMs.
                result = await Task.Run(() =>
                    Lextm.SharpSnmpLib.Messaging.Messenger.Get(version, endpoint, community, oids, TimeoutMs), ct).ConfigureAwait(false);
            }

            // GetV3Async also returns an empty list when the agent answers with a Report PDU, so
            // that case is treated the same as no answer.
            if (result == null || result.Count == 0)
            {
                return null;
            }

            string? sysDescr = null;
            string? sysObjectId = null;
            TimeSpan? sysUpTime = null;
            string? sysName = null;
            string? sysLocation = null;

            // Each returned variable is matched by its OID text and by its value's type, so a
            // value of another type leaves that field null. Uptime arrives in hundredths of a
            // second: 12345 ticks times 10 gives 123450 ms, about 2 min 3 s. The 10L widens the
            // product to long, so it cannot overflow uint.
            foreach (var variable in result)
            {
                var oid = variable.Id.ToString();
                var data = variable.Data;

                if (oid == SysDescrOid.ToString() && data is Lextm.SharpSnmpLib.OctetString descr)
                {
                    sysDescr = descr.ToString();
                }
                else if (oid == SysObjectIdOid.ToString() && data is Lextm.SharpSnmpLib.ObjectIdentifier objId)
                {
                    sysObjectId = objId.ToString();
                }
                else if (oid == SysUpTimeOid.ToString() && data is Lextm.SharpSnmpLib.TimeTicks ticks)
                {
                    // TimeTicks are 1/100ths of a second
                    sysUpTime = TimeSpan.FromMilliseconds(ticks.ToUInt32() * 10L);
                }
                else if (oid == SysNameOid.ToString() && data is Lextm.SharpSnmpLib.OctetString name)
                {
                    sysName = name.ToString();
                }
                else if (oid == SysLocationOid.ToString() && data is Lextm.SharpSnmpLib.OctetString loc)
                {
                    sysLocation = loc.ToString();
                }
            }

            _logger.LogDebug("SNMP response from {IP}: Name={Name}, Descr={Descr}",
                ipAddress, sysName, sysDescr?[..Math.Min(50, sysDescr?.Length ?? 0)]);

            return new SnmpDeviceInfo(sysDescr, sysObjectId, sysUpTime, sysName, sysLocation);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the caller's scan stops; every other exception is
            // turned into null below.
            throw;
        }
        catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
        {
            _logger.LogTrace("SNMP timeout for {IP}", ipAddress);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "SNMP query failed for {IP}", ipAddress);
            return null;
        }
    }

    public async Task<bool> IsSnmpAvailableAsync(string ipAddress, CancellationToken ct = default)
    {
        // This runs the full system query, so it has the same timeouts and returns false both when
        // SNMP is disabled and when the host is silent.
        return await GetSystemInfoAsync(ipAddress, ct).ConfigureAwait(false) != null;
    }

    /// <summary>
    /// Builds the v3 security providers from the credentials: MD5 or SHA authentication and DES or
    /// AES privacy, each falling back to the library's default no-auth or no-priv provider. The
    /// privacy provider wraps the authentication provider, so only privacyProvider is passed to the
    /// request.
    /// </summary>
    private async Task<IList<Lextm.SharpSnmpLib.Variable>> GetV3Async(
        IPEndPoint endpoint,
        SnmpCredentials credentials,
        IList<Lextm.SharpSnmpLib.Variable> oids,
        CancellationToken ct)
    {
        var user = new Lextm.SharpSnmpLib.OctetString(credentials.Username ?? "");

        // Create authentication provider (default provider for noAuth)
        Lextm.SharpSnmpLib.Security.IAuthenticationProvider authProvider = credentials.AuthProtocol switch
        {
            AuthProtocol.MD5 => new Lextm.SharpSnmpLib.Security.MD5AuthenticationProvider(
                new Lextm.SharpSnmpLib.OctetString(credentials.AuthPassword ?? "")),
            AuthProtocol.SHA => new Lextm.SharpSnmpLib.Security.SHA1AuthenticationProvider(
                new Lextm.SharpSnmpLib.OctetString(credentials.AuthPassword ?? "")),
            _ => Lextm.SharpSnmpLib.Security.DefaultAuthenticationProvider.Instance // NoAuth
        };

        // Create privacy provider (default provider for noPriv)
        Lextm.SharpSnmpLib.Security.IPrivacyProvider privacyProvider = credentials.PrivProtocol switch
        {
            PrivProtocol.DES => new Lextm.SharpSnmpLib.Security.DESPrivacyProvider(
                new Lextm.SharpSnmpLib.OctetString(credentials.PrivPassword ?? ""), authProvider),
            PrivProtocol.AES => new Lextm.SharpSnmpLib.Security.AESPrivacyProvider(
                new Lextm.SharpSnmpLib.OctetString(credentials.PrivPassword ?? ""), authProvider),
            _ => new Lextm.SharpSnmpLib.Security.DefaultPrivacyProvider(authProvider) // NoPriv
        };

        // V3 discovery
        var discovery = Lextm.SharpSnmpLib.Messaging.Messenger.GetNextDiscovery(Lextm.SharpSnmpLib.SnmpType.GetRequestPdu);
        // The discovery round trip returns the agent's Report, and the authenticated request below
        // needs it as its last argument, so this reply must arrive before that request can be
        // built.
        var report = await Task.Run(() =>
            discovery.GetResponse(TimeoutMs, endpoint), ct).ConfigureAwait(false);

        // Send authenticated request
        var request = new Lextm.SharpSnmpLib.Messaging.GetRequestMessage(
            Lextm.SharpSnmpLib.VersionCode.V3,
            Lextm.SharpSnmpLib.Messaging.Messenger.NextMessageId,
            Lextm.SharpSnmpLib.Messaging.Messenger.NextRequestId,
            user,
            oids.ToList(),
            privacyProvider,
            Lextm.SharpSnmpLib.Messaging.Messenger.MaxMessageSize,
            report);

        var response = await Task.Run(() =>
            request.GetResponse(TimeoutMs, endpoint), ct).ConfigureAwait(false);

        // A Report PDU in place of a response means the agent refused the request at the security
        // level; returning an empty list makes GetSystemInfoAsync return null.
        if (response.Pdu().TypeCode == Lextm.SharpSnmpLib.SnmpType.ReportPdu)
        {
            return new List<Lextm.SharpSnmpLib.Variable>();
        }

        return response.Pdu().Variables.ToList();
    }
}
