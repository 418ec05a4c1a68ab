/*
 * Polls SNMP agents on UDP port 161, reading single values with GET and whole tables column by
 * column with GETNEXT. Both public entry points return an empty dictionary when the settings
 * service reports SNMP disabled. Otherwise they load the default credentials and branch on
 * version: v1/v2c requests carry a community string, and v3 requests first do a discovery exchange
 * and then send an authenticated request. WalkTableAsync calls WalkColumnAsync once per column and
 * merges the answers into rows keyed by index suffix, and ExtractValue turns each returned value
 * into a string. Timeouts and other errors are logged, not rethrown, so callers receive whatever
 * was gathered, possibly nothing.
 */
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Services.Discovery;

namespace Perceptron.Services.SNMP;

/// <summary>
/// Lightweight SNMP client for high-frequency polling operations.
/// Uses GET and GETNEXT operations without the processing overhead of SnmpDiscoveryService.
/// </summary>
public class SnmpTableWalker : ISnmpTableWalker
{
    private readonly ISnmpSettingsService _settingsService;
    private readonly ILogger<SnmpTableWalker> _logger;

    private const int SnmpPort = 161;
    /// <summary>
    /// Applied to every single blocking request, so one v3 step can wait up to twice this long:
    /// once for discovery and once for the request itself.
    /// </summary>
    private const int TimeoutMs = 3000;
    private const int MaxRepetitions = 50;

    public SnmpTableWalker(
        ISnmpSettingsService settingsService,
        ILogger<SnmpTableWalker> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// Walk a table and return results indexed by row suffix.
    /// Returns: Dictionary where outer key is row suffix (e.g., "1"), inner Dictionary is column -> value.
    /// </summary>
    public async Task<Dictionary<string, Dictionary<string, string>>> WalkTableAsync(
        string ipAddress,
        string tableOid,
        IEnumerable<string> columnOids,
        CancellationToken ct = default)
    {
        var result = new Dictionary<string, Dictionary<string, string>>();

        // When SNMP is disabled, the device is never contacted and callers get an empty
        // dictionary.
        if (!_settingsService.IsSnmpEnabled)
        {
            return result;
        }

        var credentials = _settingsService.GetDefaultCredentials();
        // This parse is outside the try block, so a malformed address throws to the caller instead
        // of being logged.
        var endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), SnmpPort);
        var columns = columnOids.ToList();

        try
        {
            // Columns are walked one after another, and each column is its own GETNEXT sequence. A
            // row that lacks a value in some column simply has no key for that column.
            foreach (var column in columns)
            {
                // For example, table "1.3.6.1.2.1.2.2.1" and column "2" give the column base
                // "1.3.6.1.2.1.2.2.1.2".
                var columnBase = $"{tableOid}.{column}";
                var columnResults = await WalkColumnAsync(endpoint, credentials, columnBase, ct).ConfigureAwait(false);

                foreach (var (suffix, value) in columnResults)
                {
                    // Rows are created lazily, so a suffix first seen in column "2" and later in
                    // column "5" ends up as one row holding both keys.
                    if (!result.ContainsKey(suffix))
                    {
                        result[suffix] = new Dictionary<string, string>();
                    }
                    result[suffix][column] = value;
                }
            }

            _logger.LogDebug("SNMP table walk of {Table} from {IP}: {Count} rows", tableOid, ipAddress, result.Count);
        }
        catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
        {
            _logger.LogTrace("SNMP table walk timeout for {IP} table {Table}", ipAddress, tableOid);
        }
        catch (Exception ex)
        {
            // Any failure stops the remaining columns, and the rows merged so far are still
            // returned below.
            _logger.LogDebug(ex, "SNMP table walk failed for {IP} table {Table}", ipAddress, tableOid);
        }

        return result;
    }

    /// <summary>
    /// Single GET request for a specific OID.
    /// </summary>
    public async Task<string?> GetValueAsync(string ipAddress, string oid, CancellationToken ct = default)
    {
        var results = await GetValuesAsync(ipAddress, [oid], ct).ConfigureAwait(false);
        // Results are keyed by the response's ObjectIdentifier.ToString(), so this lookup succeeds
        // only if the caller wrote the OID in that same form. Null, missing and no-such values all
        // come back as null.
        return results.TryGetValue(oid, out var value) ? value : null;
    }

    /// <summary>
    /// GET request for multiple specific OIDs. More efficient than multiple single GETs.
    /// </summary>
    public async Task<Dictionary<string, string>> GetValuesAsync(
        string ipAddress,
        IEnumerable<string> oids,
        CancellationToken ct = default)
    {
        var result = new Dictionary<string, string>();

        if (!_settingsService.IsSnmpEnabled)
        {
            return result;
        }

        try
        {
            var credentials = _settingsService.GetDefaultCredentials();
            var endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), SnmpPort);
            // A malformed OID throws here, inside the try, so it is logged and yields an empty
            // result.
            var variables = oids.Select(o => new Variable(new ObjectIdentifier(o))).ToList();

            IList<Variable> response;

            if (credentials.Version == SnmpVersion.V3)
            {
                response = await GetV3Async(endpoint, credentials, variables, ct).ConfigureAwait(false);
            }
            else
            {
                var community = new OctetString(credentials.CommunityString ?? "public");
                // Any non-V3 version other than V1 is sent as v2c.
                var version = credentials.Version == SnmpVersion.V1 ? VersionCode.V1 : VersionCode.V2;

                // Messenger.Get blocks, so it runs on the thread pool. The token only prevents the
                // task from starting and does not abort a request already in flight.
                response = await Task.Run(() =>
                    Messenger.Get(version, endpoint, community, variables, TimeoutMs),
                    ct).ConfigureAwait(false);
            }

            foreach (var v in response)
            {
                var value = ExtractValue(v.Data);
                // Values with no content are omitted, so a missing key means the agent returned no
                // usable value.
                if (value != null)
                {
                    result[v.Id.ToString()] = value;
                }
            }
        }
        catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
        {
            _logger.LogTrace("SNMP GET timeout for {IP}", ipAddress);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "SNMP GET failed for {IP}", ipAddress);
        }

        return result;
    }

    /// <summary>
    /// Walk a single column using GETNEXT, returning values indexed by row suffix.
    /// </summary>
    private async Task<Dictionary<string, string>> WalkColumnAsync(
        IPEndPoint endpoint,
        SnmpCredentials credentials,
        string columnOid,
        CancellationToken ct)
    {
        var result = new Dictionary<string, string>();
        // The walk starts at the column base itself, so the first GETNEXT returns the first
        // instance under it.
        var currentOid = new ObjectIdentifier(columnOid);

        // Cancellation is checked before each step. When it is observed here, the rows read so far
        // for this column are returned.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                IList<Variable> response;

                if (credentials.Version == SnmpVersion.V3)
                {
                    response = await GetNextV3Async(endpoint, credentials, currentOid, ct).ConfigureAwait(false);
                }
                else
                {
                    var community = new OctetString(credentials.CommunityString ?? "public");
                    var version = credentials.Version == SnmpVersion.V1 ? VersionCode.V1 : VersionCode.V2;
                    var request = new GetNextRequestMessage(
                        Messenger.NextRequestId,
                        version,
                        community,
                        [new Variable(currentOid)]);

                    response = await Task.Run(() =>
                    {
                        var pdu = request.GetResponse(TimeoutMs, endpoint).Pdu();
                        // A nonzero error status becomes an empty list, which ends the walk below.
                        return pdu.ErrorStatus.ToInt32() == 0 ? pdu.Variables.ToList() : new List<Variable>();
                    },
                        ct).ConfigureAwait(false);
                }

                if (response == null || response.Count == 0)
                {
                    break;
                }

                var variable = response[0];
                // The trailing dot in the prefix check stops column "1.1" from matching an
                // instance of column "1.10", such as "1.10.5".
                var oidStr = variable.Id.ToString();

                // Check if we've walked past our column
                if (!oidStr.StartsWith(columnOid + "."))
                {
                    break;
                }

                // Check for end of MIB markers
                if (variable.Data.TypeCode == SnmpType.EndOfMibView ||
                    variable.Data.TypeCode == SnmpType.NoSuchInstance ||
                    variable.Data.TypeCode == SnmpType.NoSuchObject)
                {
                    // These exception values mean there is no further instance to read, so the
                    // walk stops instead of recording them.
                    break;
                }

                // Extract row suffix (e.g., "1" from "1.3.6.1.2.1.17.4.3.1.1.1")
                var suffix = oidStr.Substring(columnOid.Length + 1);
                // A value that ExtractValue maps to null still advances the walk but adds no
                // entry.
                var value = ExtractValue(variable.Data);
                if (value != null)
                {
                    result[suffix] = value;
                }

                // The next request starts from the OID just returned, so each iteration moves one
                // instance forward.
                currentOid = variable.Id;
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
                // A timeout ends only this column, and the instances already read are kept.
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Numeric types are rendered in decimal, TimeTicks as a duration, and unlisted types through
    /// their own ToString. Null, no-such and end-of-view markers map to null.
    /// </summary>
    private static string? ExtractValue(ISnmpData data)
    {
        var str = data switch
        {
            OctetString octet => octet.ToString(),
            ObjectIdentifier oid => oid.ToString(),
            Integer32 int32 => int32.ToInt32().ToString(),
            Counter32 counter32 => counter32.ToUInt32().ToString(),
            Gauge32 gauge32 => gauge32.ToUInt32().ToString(),
            TimeTicks ticks => FormatTicks(ticks.ToUInt32()),
            IP ip => ip.ToString(),
            Counter64 counter64 => counter64.ToUInt64().ToString(),
            _ when data.TypeCode == Lextm.SharpSnmpLib.SnmpType.Null => null,
            _ when data.TypeCode == SnmpType.NoSuchInstance => null,
            _ when data.TypeCode == SnmpType.NoSuchObject => null,
            _ when data.TypeCode == SnmpType.EndOfMibView => null,
            _ => data.ToString()
        };
        return str;
    }

    /// <summary>
    /// Ticks are multiplied as a long because ticks * 10 can exceed the uint range. For example,
    /// 9,000,000 ticks is 90,000 s and gives "1d 1h 0m", while 12,345 ticks is 123.45 s and gives
    /// "2m 3s".
    /// </summary>
    private static string FormatTicks(uint ticks)
    {
        // TimeTicks are in hundredths of a second
        var timeSpan = TimeSpan.FromMilliseconds(ticks * 10L);
        if (timeSpan.TotalDays >= 1)
        {
            var days = (int)timeSpan.TotalDays;
            return $"{days}d {timeSpan.Hours}h {timeSpan.Minutes}m";
        }
        // From one hour up to one day, seconds are dropped, as in "3h 5m".
        if (timeSpan.TotalHours >= 1)
        {
            return $"{(int)timeSpan.TotalHours}h {timeSpan.Minutes}m";
        }
        return $"{timeSpan.Minutes}m {timeSpan.Seconds}s";
    }

    /// <summary>
    /// Builds the v3 security providers from the credentials. An unrecognised or absent auth
    /// protocol uses the default (no-auth) provider, and an absent privacy protocol uses the
    /// default privacy provider wrapping that auth provider. Null names and passwords become empty
    /// strings.
    /// </summary>
    private async Task<IList<Variable>> GetV3Async(
        IPEndPoint endpoint,
        SnmpCredentials credentials,
        IList<Variable> oids,
        CancellationToken ct)
    {
        var user = new OctetString(credentials.Username ?? "");
        var auth = credentials.AuthProtocol switch
        {
            AuthProtocol.MD5 => (IAuthenticationProvider)new MD5AuthenticationProvider(new OctetString(credentials.AuthPassword ?? "")),
            AuthProtocol.SHA => new SHA1AuthenticationProvider(new OctetString(credentials.AuthPassword ?? "")),
            _ => DefaultAuthenticationProvider.Instance
        };

        var priv = credentials.PrivProtocol switch
        {
            PrivProtocol.DES => (IPrivacyProvider)new DESPrivacyProvider(new OctetString(credentials.PrivPassword ?? ""), auth),
            PrivProtocol.AES => new AESPrivacyProvider(new OctetString(credentials.PrivPassword ?? ""), auth),
            _ => new DefaultPrivacyProvider(auth)
        };

        // The discovery round trip returns a report whose engine details are passed into the
        // request constructor below. Without it, the message cannot be built for this agent.
        var discovery = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu);
        var report = await Task.Run(() => discovery.GetResponse(TimeoutMs, endpoint), ct).ConfigureAwait(false);

        var request = new GetRequestMessage(
            VersionCode.V3,
            Messenger.NextMessageId,
            Messenger.NextRequestId,
            user,
            oids.ToList(),
            priv,
            Messenger.MaxMessageSize,
            report);

        var response = await Task.Run(() =>
            request.GetResponse(TimeoutMs, endpoint).Pdu(),
            ct).ConfigureAwait(false);

        // If the agent answers with a Report PDU instead of a response, this is treated as no data
        // and GetValuesAsync returns nothing for these OIDs.
        return response.TypeCode == SnmpType.ReportPdu ? new List<Variable>() : response.Variables.ToList();
    }

    /// <summary>
    /// Sets up v3 security the same way as GetV3Async but sends a single GETNEXT. The returned
    /// variables are not checked for a Report PDU here; WalkColumnAsync's prefix and type checks
    /// decide whether the walk continues.
    /// </summary>
    private async Task<IList<Variable>> GetNextV3Async(
        IPEndPoint endpoint,
        SnmpCredentials credentials,
        ObjectIdentifier oid,
        CancellationToken ct)
    {
        var user = new OctetString(credentials.Username ?? "");
        var auth = credentials.AuthProtocol switch
        {
            AuthProtocol.MD5 => (IAuthenticationProvider)new MD5AuthenticationProvider(new OctetString(credentials.AuthPassword ?? "")),
            AuthProtocol.SHA => new SHA1AuthenticationProvider(new OctetString(credentials.AuthPassword ?? "")),
            _ => DefaultAuthenticationProvider.Instance
        };

        var priv = credentials.PrivProtocol switch
        {
            PrivProtocol.DES => (IPrivacyProvider)new DESPrivacyProvider(new OctetString(credentials.PrivPassword ?? ""), auth),
            PrivProtocol.AES => new AESPrivacyProvider(new OctetString(credentials.PrivPassword ?? ""), auth),
            _ => new DefaultPrivacyProvider(auth)
        };

        var discovery = Messenger.GetNextDiscovery(SnmpType.GetNextRequestPdu);
        // Each walk step repeats the discovery exchange, so a v3 column of N rows takes about 2N
        // round trips.
        var report = await Task.Run(() => discovery.GetResponse(TimeoutMs, endpoint), ct).ConfigureAwait(false);

        var request = new GetNextRequestMessage(
            VersionCode.V3,
            Messenger.NextMessageId,
            Messenger.NextRequestId,
            user,
            [new Variable(oid)],
            priv,
            Messenger.MaxMessageSize,
            report);

        var response = await Task.Run(() =>
            request.GetResponse(TimeoutMs, endpoint).Pdu().Variables.ToList(),
            ct).ConfigureAwait(false);

        return response;
    }
}
