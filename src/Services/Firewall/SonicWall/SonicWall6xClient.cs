/*
 * Manages DHCP data on a SonicOS 6.x firewall by driving its web UI the way a browser would.
 * AuthenticateAsync logs in with a challenge digest, decrypts the session id it gets back, and
 * stores that id as a SessId cookie in the cookie container the HttpClient shares. Every data
 * operation except deletion first calls AuthenticateAsync, either directly or through
 * GetAllReservationsAsync or GetDhcpLeasesAsync. Scopes and static reservations are scraped from
 * JavaScript push calls in dhcpServerView.html, while leases come from a JSON endpoint. Create and
 * update post a form to /main.cgi and then re-read the entries by MAC to confirm that the write
 * took effect.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Perceptron.Models.Firewall;
using Perceptron.Models.Firewall.SonicWall6x;

namespace Perceptron.Services.Firewall.SonicWall;

/// <summary>
/// Client for SonicWall firewalls running SonicOS 6.x.
/// Uses cookie-based web UI authentication (not OAuth) with the web UI pages and getJsonData.json.
/// </summary>
public class SonicWall6xClient : IFirewallClient
{
    /// <summary>
    /// One client for the lifetime of this object, built over a handler tied to _cookieContainer so
    /// that every request carries the login cookies. Its BaseAddress lets the methods use relative
    /// paths such as "/main.cgi".
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<SonicWall6xClient> _logger;
    /// <summary>
    /// Stored without a trailing slash, so strings like "{_baseUrl}/dhcpServerView.html" used in
    /// Referer headers never contain a double slash.
    /// </summary>
    private readonly string _baseUrl;
    private readonly string _username;
    private readonly string _password;
    /// <summary>
    /// Shared with the HTTP handler. AuthenticateAsync adds the SessId cookie here directly, and
    /// the handler then attaches it to every later request to this host without any per-request
    /// work.
    /// </summary>
    private readonly CookieContainer _cookieContainer;
    private bool _disposed;
    /// <summary>
    /// Set only at the very end of a successful AuthenticateAsync run. While it is true, the next
    /// call probes the session instead of logging in again; it is reset when the probe reports an
    /// expired session.
    /// </summary>
    private bool _isAuthenticated;
    /// <summary>
    /// The decrypted session id, which is the value placed in the SessId cookie; each full login
    /// replaces it.
    /// </summary>
    private string? _sessionToken;

    /// <summary>
    /// Creates a new SonicWall 6.x client.
    /// </summary>
    /// <param name="baseUrl">Base URL, e.g. "https://192.168.1.1"</param>
    /// <param name="username">Management username</param>
    /// <param name="password">Management password</param>
    /// <param name="verifySsl">Verify SSL certificate</param>
    /// <param name="timeoutSeconds">Request timeout</param>
    /// <param name="logger">Logger</param>
    public SonicWall6xClient(
        string baseUrl,
        string username,
        string password,
        bool verifySsl,
        int timeoutSeconds,
        ILogger<SonicWall6xClient> logger)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _username = username;
        _password = password;
        _logger = logger;

        _cookieContainer = new CookieContainer();
        // UseCookies makes the handler store Set-Cookie responses in the shared container and
        // replay them; AllowAutoRedirect lets redirects after form posts be followed
        // transparently.
        var handler = new HttpClientHandler
        {
            CookieContainer = _cookieContainer,
            UseCookies = true,
            AllowAutoRedirect = true
        };

        // With verification off, the callback returns true for any server certificate, so no chain
        // or name checks take place.
        if (!verifySsl)
        {
            // Accept self-signed certificates
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        }

        // The timeout applies to each request separately, including each of the several requests
        // that one login makes.
        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(timeoutSeconds),
            BaseAddress = new Uri(_baseUrl)
        };

        // Set standard browser headers
        _httpClient.DefaultRequestHeaders.Accept.Clear();
        // Both JSON and HTML are accepted because the device answers with either one:
        // getJsonData.json returns JSON, while the .html pages and the .cgi posts return HTML.
        _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/html"));
    }

    public FirewallType FirewallType => FirewallType.SonicWall6x;

    public string DisplayName => $"SonicWall 6.x ({_baseUrl})";

    /// <summary>
    /// Success means a full AuthenticateAsync run succeeded, including decryption of the session
    /// and the session check. Because AuthenticateAsync itself throws HttpRequestException for
    /// form-parsing, session-id and session-check failures, those cases are reported as "Connection
    /// failed" as well, not only network errors.
    /// </summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            await AuthenticateAsync(ct).ConfigureAwait(false);
            // On success the message slot holds null rather than text, so callers should read
            // Success first.
            return (true, null!);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Connection failed to {Url}", _baseUrl);
            return (false, $"Connection failed: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Reached by any other exception, for example the FormatException that
            // Convert.FromHexString throws when the login page's id or param1 value is not valid
            // hex.
            _logger.LogError(ex, "Authentication failed for {Url}", _baseUrl);
            return (false, $"Authentication failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Fetches the DHCP page and hands its HTML to ExtractDhcpScopesFromHtml. Every failure,
    /// including a failed login, is logged and turned into an empty list, so callers cannot tell
    /// "no scopes" apart from an error.
    /// </summary>
    public async Task<List<DhcpScope>> GetDhcpScopesAsync(CancellationToken ct = default)
    {
        try
        {
            await AuthenticateAsync(ct).ConfigureAwait(false);

            // Fetch and parse dhcpServerView.html for DHCP scopes (dhcpAddrArray)
            var response = await _httpClient.GetAsync("/dhcpServerView.html", ct).ConfigureAwait(false);
            // A non-2xx page status yields an empty list instead of an exception.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to get DHCP server view page: {Status}", response.StatusCode);
                return [];
            }

            var html = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogDebug("Fetched dhcpServerView.html for scopes ({Len} chars)", html.Length);

            var scopes = ExtractDhcpScopesFromHtml(html);
            
            _logger.LogInformation("Retrieved {Count} DHCP scopes from SonicWall", scopes.Count);
            return scopes;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching DHCP scopes from SonicWall");
            return [];
        }
    }

    /// <summary>
    /// Extracts network configuration (Gateway, Subnet, DNS) from dhcpAddrArray in JavaScript.
    /// </summary>
    private List<DhcpScope> ExtractDhcpScopesFromHtml(string html)
    {
        var scopes = new List<DhcpScope>();
        
        try
        {
            // Extract dhcpAddrArray.push(new dhcpAddrObj(...)) calls - includes full network config
            var pattern = @"dhcpAddrArray\.push\(new\s+dhcpAddrObj\(([^)]+)\)\)";
            var matches = System.Text.RegularExpressions.Regex.Matches(
                html,
                pattern,
                System.Text.RegularExpressions.RegexOptions.Singleline);

            _logger.LogDebug("Found {Count} dhcpAddrArray.push() calls for scope extraction", matches.Count);

            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                // SplitJsArgs keeps the quote characters, and UnquoteJs strips them from each
                // field that is read.
                var args = SplitJsArgs(match.Groups[1].Value);
                // Index 11 is read below, so shorter argument lists are skipped rather than
                // indexed out of range.
                if (args.Count < 12) continue; // dynamic needs at least 12 args: id,type,start,end,enabled,tftp,enableNetbios,,,scope,gw,mask

                int.TryParse(args[0].Trim(), out _);
                var type = UnquoteJs(args[1]);
                // The comparison is exact and case-sensitive; static entries are skipped here and
                // handled by ExtractDhcpReservationsFromHtml.
                if (type != "dynamic") continue; // Only extract dynamic pools

                var rangeStart = UnquoteJs(args[2]);
                var rangeEnd = UnquoteJs(args[3]);
                // IsEnabled below is true only when this field is exactly "1".
                var enabled = UnquoteJs(args[6]);
                // Position 9 fills Id, Name and Interface at once. For example, 'X0' yields Id
                // "X0" and Name "DHCP Scope (X0)", and create/update match reservation.ScopeId
                // against that Id.
                var scopeName = UnquoteJs(args[9]);
                var gateway = UnquoteJs(args[10]);
                var mask = UnquoteJs(args[11]);

                // Entries with an empty range start or end are dropped.
                if (string.IsNullOrEmpty(rangeStart) || string.IsNullOrEmpty(rangeEnd)) continue;

                scopes.Add(new DhcpScope
                {
                    Id = scopeName,
                    Name = $"DHCP Scope ({scopeName})",
                    Interface = scopeName,
                    RangeStart = rangeStart,
                    RangeEnd = rangeEnd,
                    Gateway = gateway,
                    SubnetMask = mask,
                    IsEnabled = enabled == "1"
                });

                _logger.LogDebug("Found DHCP scope: {Interface} {Start}-{End} GW={Gateway} Mask={Mask}", 
                    scopeName, rangeStart, rangeEnd, gateway, mask);
            }

            _logger.LogDebug("Extracted {Count} DHCP scopes from dhcpAddrArray", scopes.Count);
        }
        catch (Exception ex)
        {
            // An exception here stops parsing, but the scopes collected before it are still
            // returned.
            _logger.LogWarning(ex, "Error parsing dhcpAddrArray for scopes");
        }

        return scopes;
    }

    /// <summary>
    /// scopeId is not passed on, so the result is every static reservation on the device, whatever
    /// scope is asked for.
    /// </summary>
    public async Task<List<DhcpReservation>> GetReservationsAsync(string scopeId, CancellationToken ct = default)
    {
        return await GetAllReservationsAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// This is the data source for FindReservationByMacAsync and FindReservationByIpAsync, and
    /// through them for the checks after create and update. Any failure returns an empty list,
    /// which makes those lookups return null.
    /// </summary>
    public async Task<List<DhcpReservation>> GetAllReservationsAsync(CancellationToken ct = default)
    {
        try
        {
            await AuthenticateAsync(ct).ConfigureAwait(false);

            // Fetch dhcpServerView.html (SonicOS 6.x web UI page)
            // This returns HTML with embedded JavaScript arrays containing scope/reservation data
            var response = await _httpClient.GetAsync("/dhcpServerView.html", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to get DHCP server view page: {Status}", response.StatusCode);
                return [];
            }

            var html = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogDebug("Fetched dhcpServerView.html ({Len} chars)", html.Length);

            // Extract static reservations from dhcpAddrArray (type = 'static')
            var staticReservations = ExtractDhcpReservationsFromHtml(html);

            // Also extract active leases from dhcpArray (only counted, not returned)
            var dynamicLeases = ExtractDhcpLeasesFromHtml(html);
            _logger.LogInformation("Retrieved {StaticCount} static DHCP reservations from SonicWall (ignored {LeaseCount} dynamic leases)", 
                staticReservations.Count, dynamicLeases.Count);
            
            return staticReservations;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching DHCP data from SonicWall");
            return [];
        }
    }

    /// <summary>
    /// Extracts static DHCP reservations from dhcpAddrArray in JavaScript.
    /// Format: dhcpAddrArray.push(new dhcpAddrObj(id, type, addr1, addr2, ip, mac, scopeChk, gw, netbios, iface, ..., name, ...))
    /// </summary>
    private List<DhcpReservation> ExtractDhcpReservationsFromHtml(string html)
    {
        var reservations = new List<DhcpReservation>();
        
        try
        {
            // Find all dhcpAddrArray.push(new dhcpAddrObj(...)) calls
            var pattern = @"dhcpAddrArray\.push\(new\s+dhcpAddrObj\(([^)]+)\)\)";
            var matches = System.Text.RegularExpressions.Regex.Matches(
                html,
                pattern,
                System.Text.RegularExpressions.RegexOptions.Singleline);

            _logger.LogDebug("Found {Count} dhcpAddrArray.push() calls", matches.Count);

            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                var args = match.Groups[1].Value;
                var entry = ParseDhcpAddrObjArgs(args);
                
                // entry is null when the call had fewer than 5 arguments or parsing threw.
                if (entry != null && entry.Type == "static")
                {
                    // Fallbacks: ScopeId becomes "X0" when Iface is null (a static entry with
                    // fewer than 10 arguments), and Name becomes "" when the entry has 28 or fewer
                    // arguments, because StaticName is then never set.
                    reservations.Add(new DhcpReservation
                    {
                        Id = entry.Id.ToString(),
                        ScopeId = entry.Iface ?? "X0",
                        Name = entry.StaticName ?? "",
                        IpAddress = entry.StaticAddr ?? "",
                        MacAddress = NormalizeMac(entry.EthAddr ?? ""),
                        Description = $"Static reservation on {entry.Iface}",
                        IsEnabled = entry.ScopeActive == "1"
                    });
                }
            }

            _logger.LogDebug("Extracted {Count} static reservations from dhcpAddrArray", reservations.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error parsing dhcpAddrArray");
        }

        return reservations;
    }

    /// <summary>
    /// Parses dhcpAddrObj arguments to extract reservation data.
    /// Static entries get address, MAC, state, interface and name; dynamic pools get their range.
    /// </summary>
    private SonicWallDhcpAddrEntry? ParseDhcpAddrObjArgs(string args)
    {
        try
        {
            var parts = SplitJsArgs(args);
            // Five is the minimum number of parts needed before an entry is built at all; below
            // that, null tells the caller to skip the match.
            if (parts.Count < 5)
            {
                _logger.LogDebug("dhcpAddrObj has fewer than 5 args: {Count} parts", parts.Count);
                return null;
            }

            var entry = new SonicWallDhcpAddrEntry
            {
                Id = int.TryParse(parts[0].Trim(), out var id) ? id : 0,
                Type = UnquoteJs(parts[1])
            };

            if (entry.Type == "static" && parts.Count >= 10)
            {
                entry.StaticAddr = UnquoteJs(parts[4]);
                entry.EthAddr = UnquoteJs(parts[5]);
                entry.ScopeActive = UnquoteJs(parts[6]);
                entry.Iface = UnquoteJs(parts[9]);
                if (parts.Count > 28)
                {
                    entry.StaticName = UnquoteJs(parts[28]);
                }
            }
            else if (entry.Type == "dynamic" && parts.Count >= 4)
            {
                entry.SrcAddr = UnquoteJs(parts[2]);
                entry.DstAddr = UnquoteJs(parts[3]);
            }

            return entry;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse dhcpAddrObj args");
            return null;
        }
    }

    /// <summary>
    /// Entry parsed from dhcpAddrObj arguments.
    /// </summary>
    private class SonicWallDhcpAddrEntry
    {
        public int Id { get; set; }
        public string Type { get; set; } // "static" or "dynamic"
        public string StaticAddr { get; set; } // IP address
        public string EthAddr { get; set; } // MAC address
        public string StaticName { get; set; } // Hostname
        public string ScopeActive { get; set; } // "0" or "1"
        public string Iface { get; set; } // "X4", "X0", etc.
        public string Router { get; set; }
        public string SubnetMask { get; set; }
        public string SrcAddr { get; set; } // For dynamic pools
        public string DstAddr { get; set; } // For dynamic pools
    }

    /// <summary>
    /// Represents an active DHCP lease entry from dhcpArray in SonicOS 6.x web UI.
    /// Example: dhcpArray.push(new dhcpObj('ip', 'lease_time', 'mac', 'hostname', 'other_mac'));
    /// </summary>
    private class SonicWallDhcpLeaseEntry
    {
        public string Ip { get; set; }
        public string LeaseTime { get; set; }
        public string Mac { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// Extracts ACTIVE DHCP leases from the SonicOS 6.x dhcpArray in JavaScript.
    /// Format: dhcpArray.push(new dhcpObj('ip', 'lease_time', 'mac', 'hostname', 'other_mac'));
    /// 
    /// Key differences from dhcpAddrArray:
    /// - dhcpArray = ACTIVE LEASES (dynamic, readOnly = 1)
    /// - dhcpAddrArray = CONFIGURED RESERVATIONS (static entries are editable)
    /// </summary>
    private List<DhcpReservation> ExtractDhcpLeasesFromHtml(string html)
    {
        var leases = new List<DhcpReservation>();

        try
        {
            // Find all dhcpArray.push(new dhcpObj(...)) calls for ACTIVE LEASES
            var pattern = @"dhcpArray\.push\(new\s+dhcpObj\(([^)]+)\)\)";
            var matches = System.Text.RegularExpressions.Regex.Matches(
                html,
                pattern,
                System.Text.RegularExpressions.RegexOptions.Singleline);

            _logger.LogDebug("Found {Count} dhcpArray.push() calls", matches.Count);

            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                var args = match.Groups[1].Value;
                var args_list = SplitJsArgs(args);
                
                // Fields 0 through 3 are read below, so shorter calls are logged and skipped.
                if (args_list.Count < 4)
                {
                    _logger.LogDebug("dhcpObj has fewer than 4 args: {Args}", args);
                    continue;
                }

                var ip = UnquoteJs(args_list[0]);           // e.g., '192.168.1.100'
                var leaseTime = UnquoteJs(args_list[1]);    // e.g., '2026-03-06 09:15:29'
                var mac = UnquoteJs(args_list[2]);          // e.g., '00:11:22:33:44:55'
                var hostname = UnquoteJs(args_list[3]);     // client hostname

                leases.Add(new DhcpReservation
                {
                    Id = $"lease:{ip}:{NormalizeMac(mac)}", // Synthetic ID to track leases
                    ScopeId = "dynamic",                      // Mark as dynamic lease
                    Name = "",
                    IpAddress = ip,
                    MacAddress = NormalizeMac(mac),
                    Description = $"{hostname} lease - expires {leaseTime}",
                    IsEnabled = true                          // Active leases are always "enabled"
                });
            }

            _logger.LogDebug("Extracted {Count} current leases from dhcpArray", leases.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error parsing dhcpArray");
        }

        return leases;
    }

    /// <summary>
    /// Splits comma-separated JavaScript function arguments, respecting quoted strings.
    /// </summary>
    private static List<string> SplitJsArgs(string args)
    {
        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        bool inQuotes = false;
        // Remembers which quote opened the span, so the other quote kind inside it is ordinary
        // text: "'say \"hi\"'" stays one piece.
        char quoteChar = '\0';

        foreach (var ch in args)
        {
            if (!inQuotes && (ch == '\'' || ch == '"'))
            {
                inQuotes = true;
                quoteChar = ch;
                current.Append(ch);
            }
            else if (inQuotes && ch == quoteChar)
            {
                inQuotes = false;
                current.Append(ch);
            }
            else if (!inQuotes && ch == ',')
            {
                result.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        // The final piece is added only when the buffer is non-empty, so "a,b," yields two items
        // while "a,,b" still yields three, including an empty middle item.
        if (current.Length > 0)
            result.Add(current.ToString().Trim());

        return result;
    }

    /// <summary>
    /// Removes surrounding quotes from a JavaScript string value.
    /// </summary>
    private static string UnquoteJs(string value)
    {
        value = value.Trim();
        if ((value.StartsWith('\'') && value.EndsWith('\'')) || 
            (value.StartsWith('"') && value.EndsWith('"')))
        {
            return value[1..^1];
        }
        return value;
    }

    /// <summary>
    /// Normalizes MAC address to standard format (XX:XX:XX:XX:XX:XX).
    /// </summary>
    private static string NormalizeMac(string mac)
    {
        if (string.IsNullOrEmpty(mac)) return string.Empty;
        
        var cleanMac = mac.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
        if (cleanMac.Length == 12)
        {
            // Format as XX:XX:XX:XX:XX:XX
            return string.Join(":", Enumerable.Range(0, 6)
                .Select(i => cleanMac.Substring(i * 2, 2)));
        }
        
        return mac.ToUpperInvariant();
    }

    /// <summary>
    /// Flow: log in, read the DHCP page for a CSRF token and scope values, post the form with
    /// dhcpIndex -1 to /main.cgi, treat 2xx, 503 or a dropped connection as "sent", wait, then look
    /// the entry up by MAC to learn its device Id. It returns the same object it was given, with
    /// IsEnabled set and Id replaced by the device's value.
    /// </summary>
    public async Task<DhcpReservation> CreateReservationAsync(DhcpReservation reservation, CancellationToken ct = default)
    {
        // SonicOS 6.x supports creating static DHCP entries via the /main.cgi endpoint
        // This uses the same form-based API that the SonicOS web UI uses
        await AuthenticateAsync(ct).ConfigureAwait(false);
        
        try
        {
            // Fetch the DHCP page to get current scopes (gateway, masks) and CSRF token
            var pageResponse = await _httpClient.GetAsync("/dhcpServerView.html", ct).ConfigureAwait(false);
            // The page status is not checked; a failed page simply yields no token and no scopes,
            // so the form goes out with an empty csrfToken, gateway and mask.
            var pageHtml = await pageResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            
            // Extract CSRF token
            var csrfMatch = System.Text.RegularExpressions.Regex.Match(
                pageHtml,
                "name=\"csrfToken\"\\s+value=\"([^\"]+)\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Empty when the page has no csrfToken hidden input; the field is still sent.
            var csrfToken = csrfMatch.Success ? csrfMatch.Groups[1].Value : "";
            
            // Only the first 20 characters of the token reach the log.
            _logger.LogDebug("CSRF token: {Token}", string.IsNullOrEmpty(csrfToken) ? "(none)" : csrfToken[..Math.Min(20, csrfToken.Length)] + "...");
            
            // Get current scopes to find gateway, subnet, DNS values
            var scopes = ExtractDhcpScopesFromHtml(pageHtml);
            
            // Find a scope on this interface, or use the first one as template
            var scope = scopes.FirstOrDefault(s => s.Id == (reservation.ScopeId ?? "X0")) ?? scopes.FirstOrDefault();
            
            var gateway = scope?.Gateway ?? "";
            var mask = scope?.SubnetMask ?? "";
            // The interface sent prefers reservation.ScopeId even when no scope matched it, and
            // falls back to "X0" when both sources are null.
            var iface = reservation.ScopeId ?? scope?.Interface ?? "X0";
            
            _logger.LogDebug("Using scope {Iface}: Gateway={Gateway}, Mask={Mask}", iface, gateway, mask);
            
            // Format MAC address: SonicWall uses colon-separated format internally
            var formattedMac = NormalizeMac(reservation.MacAddress).ToLowerInvariant();
            
            // Build form fields matching SonicOS 6.x web UI form submission
            var formFields = new List<KeyValuePair<string, string>>
            {
                new("csrfToken", csrfToken),
                new("refresh_page", "dhcpServerView.html"),
                new("cgiaction", "none"),
                new("dhcpIndex", "-1"),          // -1 = new entry
                new("scopeActive", "on"),        // Enabled checkbox
                new("dhcp_static_name", reservation.Name ?? ""),
                new("dhcp_static_ip", reservation.IpAddress),
                new("dhcp_static_hw", formattedMac),
                new("dhcp_static_type", "1"),    // Static type
                new("dhcp_lease", "1440"),       // 24 hour lease
                new("dhcpGateway", gateway),
                new("dhcpSubnet", mask),
                new("dhcp_comment", reservation.Description ?? ""),
                new("iface", iface == "X0" ? "-1" : iface), // -1 = all interfaces
                new("dhcp_domainname", ""),
                new("dhcp_propagateSettingsToLan", "1"),
                new("dhcp_dns0", gateway),       // Use gateway as DNS (common choice)
                new("dhcp_dns1", ""),
                new("dhcp_dns2", ""),
                new("dhcp_wins0", ""),
                new("dhcp_wins1", ""),
                new("dhcp_call_manager0", ""),
                new("dhcp_call_manager1", ""),
                new("dhcp_call_manager2", ""),
                new("dhcp_next_server", ""),
                new("dhcp_boot_file", ""),
                new("dhcp_server_name", ""),
                new("dhcpGenericOptionIndex", ""),
                new("sendDhcpOptAlways", "on")
            };
            
            _logger.LogDebug("Creating DHCP static entry: dhcp_static_ip={Ip}, dhcp_static_hw={Mac}, dhcp_static_name={Name}, iface={Iface}", 
                reservation.IpAddress, formattedMac, reservation.Name, iface);
            // The parameter dump masks the CSRF token but shows every other value.
            _logger.LogDebug("POSTing to /main.cgi with params: {Params}", 
                string.Join(", ", formFields.Select(p => p.Key == "csrfToken" ? $"{p.Key}=***" : $"{p.Key}={p.Value}")));
            
            // POST to /main.cgi (SonicOS 6.x form submission endpoint)
            // This endpoint doesn't return JSON; it returns HTML
            var formContent = new FormUrlEncodedContent(formFields);
            var request = new HttpRequestMessage(HttpMethod.Post, "/main.cgi")
            {
                Content = formContent
            };
            // The Referer and Origin headers point at the device's own DHCP page, the same as a
            // browser form submission.
            request.Headers.Add("Referer", $"{_baseUrl}/dhcpServerView.html");
            request.Headers.Add("Origin", _baseUrl);

            bool requestSucceeded = false;
            var responseContent = "";
            try
            {
                var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
                responseContent = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                
                _logger.LogDebug("DHCP static entry creation response: {Status}, {Length} chars", response.StatusCode, responseContent.Length);
                
                // SonicOS 6.x /main.cgi returns 503 Service Unavailable for success (SonicWall quirk)
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable || response.IsSuccessStatusCode)
                {
                    requestSucceeded = true;
                }
                else
                {
                    _logger.LogWarning("Unexpected response status: {Status}", response.StatusCode);
                }
            }
            catch (HttpRequestException ex) when 
                (ex.Message.Contains("prematurely", StringComparison.OrdinalIgnoreCase) ||
                 ex.Message.Contains("aborted", StringComparison.OrdinalIgnoreCase))
            {
                // SonicOS 6.x /main.cgi may close the connection prematurely after processing the form
                _logger.LogDebug("Connection closed prematurely, verifying reservation was created...");
                requestSucceeded = true;
            }

            if (requestSucceeded)
            {
                // Give the device a moment, then look the entry up to learn its ID
                await Task.Delay(500, ct).ConfigureAwait(false);
                // The lookup goes through GetAllReservationsAsync, which probes the session again;
                // if that read fails, the result is null and the method reports "not found".
                var created = await FindReservationByMacAsync(reservation.MacAddress, ct).ConfigureAwait(false);
                if (created != null)
                {
                    _logger.LogInformation("Successfully created DHCP static entry for {Mac} -> {Ip}", formattedMac, reservation.IpAddress);
                    reservation.IsEnabled = true;
                    // The device's Id is copied back so a later UpdateReservationAsync can send it
                    // as dhcpIndex.
                    reservation.Id = created.Id;
                    return reservation;
                }

                _logger.LogWarning("Reservation not found after creation attempt");
                throw new InvalidOperationException("Failed to create DHCP reservation: entry not found after request");
            }
            
            throw new InvalidOperationException("Failed to create DHCP reservation: Request failed");
        }
        catch (NotSupportedException)
        {
            throw;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating DHCP static entry");
            throw new InvalidOperationException($"Failed to create DHCP reservation: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Same sequence as CreateReservationAsync, except that dhcpIndex carries reservation.Id,
    /// scopeActive follows IsEnabled, and the check afterwards compares the stored IP and name. On
    /// success it returns the same object with ModifiedAt set to the current UTC time.
    /// </summary>
    public async Task<DhcpReservation> UpdateReservationAsync(DhcpReservation reservation, CancellationToken ct = default)
    {
        // SonicOS 6.x: Update existing DHCP entry by posting with non-negative dhcpIndex
        await AuthenticateAsync(ct).ConfigureAwait(false);

        // "-1" is rejected because the create path uses that index for a new entry.
        if (string.IsNullOrEmpty(reservation.Id) || reservation.Id == "-1")
        {
            throw new ArgumentException("Reservation ID is required for update operation", nameof(reservation));
        }

        try
        {
            // Fetch the DHCP page to get current scopes (gateway, masks) and CSRF token
            var pageResponse = await _httpClient.GetAsync("/dhcpServerView.html", ct).ConfigureAwait(false);
            var pageHtml = await pageResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            
            // Extract CSRF token
            var csrfMatch = System.Text.RegularExpressions.Regex.Match(
                pageHtml,
                "name=\"csrfToken\"\\s+value=\"([^\"]+)\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var csrfToken = csrfMatch.Success ? csrfMatch.Groups[1].Value : "";
            
            _logger.LogDebug("CSRF token: {Token}", string.IsNullOrEmpty(csrfToken) ? "(none)" : csrfToken[..Math.Min(20, csrfToken.Length)] + "...");
            
            // Get current scopes to find gateway, subnet, DNS values
            var scopes = ExtractDhcpScopesFromHtml(pageHtml);
            
            // Find a scope on this interface, or use the first one as template
            var scope = scopes.FirstOrDefault(s => s.Id == (reservation.ScopeId ?? "X0")) ?? scopes.FirstOrDefault();
            
            var gateway = scope?.Gateway ?? "";
            var mask = scope?.SubnetMask ?? "";
            var iface = reservation.ScopeId ?? scope?.Interface ?? "X0";
            
            _logger.LogDebug("Using scope {Iface}: Gateway={Gateway}, Mask={Mask}", iface, gateway, mask);
            
            // Format MAC address: SonicWall uses colon-separated format internally
            var formattedMac = NormalizeMac(reservation.MacAddress).ToLowerInvariant();
            
            // Build form fields matching SonicOS 6.x web UI form submission for UPDATE
            // Key difference from create: dhcpIndex gets the entry's actual ID (non-negative)
            var formFields = new List<KeyValuePair<string, string>>
            {
                new("csrfToken", csrfToken),
                new("refresh_page", "dhcpServerView.html"),
                new("cgiaction", "none"),
                new("dhcpIndex", reservation.Id),     // Entry's actual ID (e.g., 50, 500)
                new("scopeActive", reservation.IsEnabled ? "on" : "off"),
                new("dhcp_static_name", reservation.Name ?? ""),
                new("dhcp_static_ip", reservation.IpAddress),
                new("dhcp_static_hw", formattedMac),
                new("dhcp_static_type", "1"),    // Static type
                new("dhcp_lease", "1440"),       // 24 hour lease (preserve for consistency)
                new("dhcpGateway", gateway),
                new("dhcpSubnet", mask),
                new("dhcp_comment", reservation.Description ?? ""),
                new("iface", iface == "X0" ? "-1" : iface), // -1 = all interfaces
                new("dhcp_domainname", ""),
                new("dhcp_propagateSettingsToLan", "1"),
                new("dhcp_dns0", gateway),       // Use gateway as DNS (common choice)
                new("dhcp_dns1", ""),
                new("dhcp_dns2", ""),
                new("dhcp_wins0", ""),
                new("dhcp_wins1", ""),
                new("dhcp_call_manager0", ""),
                new("dhcp_call_manager1", ""),
                new("dhcp_call_manager2", ""),
                new("dhcp_next_server", ""),
                new("dhcp_boot_file", ""),
                new("dhcp_server_name", ""),
                new("dhcpGenericOptionIndex", ""),
                new("sendDhcpOptAlways", "on")
            };
            
            _logger.LogDebug("Updating DHCP static entry (index={Index}): dhcp_static_ip={Ip}, dhcp_static_hw={Mac}, dhcp_static_name={Name}", 
                reservation.Id, reservation.IpAddress, formattedMac, reservation.Name);
            
            // POST to /main.cgi (SonicOS 6.x form submission endpoint)
            // This endpoint doesn't return JSON; it returns HTML
            var formContent = new FormUrlEncodedContent(formFields);
            var request = new HttpRequestMessage(HttpMethod.Post, "/main.cgi")
            {
                Content = formContent
            };
            request.Headers.Add("Referer", $"{_baseUrl}/dhcpServerView.html");
            request.Headers.Add("Origin", _baseUrl);

            bool requestSucceeded = false;
            try
            {
                var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
                var responseContent = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                
                _logger.LogDebug("DHCP static entry update response: {Status}, {Length} chars", response.StatusCode, responseContent.Length);
                
                // SonicOS 6.x /main.cgi returns 503 Service Unavailable for success (SonicWall quirk)
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable || response.IsSuccessStatusCode)
                {
                    requestSucceeded = true;
                }
                else
                {
                    _logger.LogWarning("Unexpected response status: {Status}", response.StatusCode);
                }
            }
            catch (HttpRequestException ex) when 
                (ex.Message.Contains("prematurely", StringComparison.OrdinalIgnoreCase) ||
                 ex.Message.Contains("aborted", StringComparison.OrdinalIgnoreCase))
            {
                // SonicOS 6.x /main.cgi may close the connection prematurely after processing the form
                _logger.LogDebug("Connection closed prematurely, verifying reservation was updated...");
                requestSucceeded = true;
            }

            if (requestSucceeded)
            {
                // Give the device a moment, then check the stored values
                await Task.Delay(500, ct).ConfigureAwait(false);
                var found = await FindReservationByMacAsync(reservation.MacAddress, ct).ConfigureAwait(false);
                // Both fields must match by exact ordinal string equality. A found entry's Name is
                // "" when its dhcpAddrObj call had 28 or fewer arguments, so a non-empty requested
                // name then counts as a mismatch.
                if (found != null && found.IpAddress == reservation.IpAddress && found.Name == reservation.Name)
                {
                    _logger.LogInformation("Successfully updated DHCP static entry {Id}: {Name} -> {Ip}", reservation.Id, reservation.Name, reservation.IpAddress);
                    reservation.ModifiedAt = DateTime.UtcNow;
                    return reservation;
                }

                // Found but different means the post was accepted while the stored values stayed
                // different, which gets its own message separate from "not found".
                if (found != null)
                {
                    _logger.LogWarning("Reservation found but its IP or name differ after the update");
                    throw new InvalidOperationException("Failed to update DHCP reservation: the firewall kept other values");
                }

                _logger.LogWarning("Reservation not found after update attempt");
                throw new InvalidOperationException("Failed to update DHCP reservation: entry not found after request");
            }
            
            throw new InvalidOperationException("Failed to update DHCP reservation: Request failed");
        }
        catch (ArgumentException)
        {
            throw;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating DHCP static entry");
            throw new InvalidOperationException($"Failed to update DHCP reservation: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Always throws, without any login or request; callers must handle NotSupportedException for
    /// deletions.
    /// </summary>
    public Task DeleteReservationAsync(string? scopeId, string reservationId, CancellationToken ct = default)
    {
        throw new NotSupportedException(
            "DHCP reservation management is not available via SonicOS 6.x API. Use the web UI or CLI instead.");
    }

    /// <summary>
    /// The input is normalized the same way stored MACs were and compared case-insensitively, so
    /// "aa-bb-cc-dd-ee-ff" matches a stored "AA:BB:CC:DD:EE:FF". The first match wins, and the
    /// result is null when the fetch failed.
    /// </summary>
    public async Task<DhcpReservation?> FindReservationByMacAsync(string macAddress, CancellationToken ct = default)
    {
        var reservations = await GetAllReservationsAsync(ct).ConfigureAwait(false);
        var normalizedMac = NormalizeMac(macAddress);
        return reservations.FirstOrDefault(r => r.MacAddress.Equals(normalizedMac, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<DhcpReservation?> FindReservationByIpAsync(string ipAddress, CancellationToken ct = default)
    {
        var reservations = await GetAllReservationsAsync(ct).ConfigureAwait(false);
        return reservations.FirstOrDefault(r => r.IpAddress == ipAddress);
    }

    /// <summary>
    /// Reads leases from the JSON endpoint rather than scraping the page. AuthenticateAsync probes
    /// this same endpoint, so a call with a live session requests it twice.
    /// </summary>
    public async Task<List<DhcpLease>> GetDhcpLeasesAsync(CancellationToken ct = default)
    {
        try
        {
            await AuthenticateAsync(ct).ConfigureAwait(false);

            // GET active DHCP leases using SonicOS 6.x structured API
            var endpoint = "/getJsonData.json?dataSet=dhcpServerLeases";

            var response = await _httpClient.GetAsync(endpoint, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to get DHCP leases: {Status}", response.StatusCode);
                return [];
            }

            var jsonText = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            
            // SonicWall returns JSON that starts with } - prepend { for valid JSON
            jsonText = jsonText.Trim();
            if (!jsonText.StartsWith('{'))
                jsonText = "{" + jsonText;
            
            _logger.LogDebug("DHCP leases response: {Json}", jsonText.Replace("{", "{{").Replace("}", "}}"));

            // Uses the source-generated FirewallJsonContext type info; malformed JSON throws and
            // ends in the catch below, which returns an empty list.
            var data = System.Text.Json.JsonSerializer.Deserialize(jsonText, FirewallJsonContext.Default.SonicWallLeasesData);

            var leases = data?.Leases;

            if (leases is null || leases.Count == 0)
            {
                _logger.LogInformation("No DHCP leases found");
                return [];
            }

            // MACs are normalized so FindLeaseByMacAsync comparisons line up; State takes the
            // device's lease type, and an unparseable expiry becomes null.
            var list = leases.Select(l => new DhcpLease
            {
                IpAddress = l.IpAddress,
                MacAddress = NormalizeMac(l.EthernetAddress),
                Hostname = l.Hostname,
                State = l.Type,
                ExpiresAt = ParseLeaseExpiry(l.LeaseExpires)
            }).ToList();

            _logger.LogInformation("Retrieved {Count} DHCP leases from SonicWall", list.Count);
            return list;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching DHCP leases from SonicWall");
            return [];
        }
    }

    /// <summary>
    /// Null or empty input gives null. DateTime.TryParse uses the current culture and produces a
    /// DateTime without time-zone information; text it cannot parse also gives null.
    /// </summary>
    private static DateTime? ParseLeaseExpiry(string expiryString)
    {
        if (string.IsNullOrEmpty(expiryString))
            return null;

        // SonicWall format: "2026-03-06 09:15:29"
        if (DateTime.TryParse(expiryString, out var result))
            return result;

        return null;
    }

    /// <summary>
    /// Exact string match on the IP; the result is null when there is no match or the lease fetch
    /// failed.
    /// </summary>
    public async Task<DhcpLease?> FindLeaseByIpAsync(string ipAddress, CancellationToken ct = default)
    {
        var leases = await GetDhcpLeasesAsync(ct).ConfigureAwait(false);
        return leases.FirstOrDefault(l => l.IpAddress == ipAddress);
    }

    /// <summary>
    /// The MAC is normalized and compared case-insensitively, the same way
    /// FindReservationByMacAsync does it.
    /// </summary>
    public async Task<DhcpLease?> FindLeaseByMacAsync(string macAddress, CancellationToken ct = default)
    {
        var leases = await GetDhcpLeasesAsync(ct).ConfigureAwait(false);
        var normalizedMac = NormalizeMac(macAddress);
        return leases.FirstOrDefault(l => l.MacAddress.Equals(normalizedMac, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Fast path: with a live flag, the lease endpoint is probed. Otherwise a full login runs: read
    /// the login form, compute an MD5 digest from hex-decoded id, the UTF-8 password and
    /// hex-decoded param1, post to /auth.cgi, decrypt the returned sessIdStr with a seed derived
    /// from param2 and the password, set it as the SessId cookie, and check the session with the
    /// probe.
    /// </summary>
    private async Task AuthenticateAsync(CancellationToken ct)
    {
        if (_isAuthenticated)
        {
            // Verify session is still valid
            var checkResponse = await _httpClient.GetAsync("/getJsonData.json?dataSet=dhcpServerLeases", ct).ConfigureAwait(false);
            var content = await checkResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Only the text "expired session" counts as expiry; the status code is not checked, so
            // any other body is treated as a live session.
            if (!content.Contains("expired session", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug("Session still valid");
                return;
            }

            _logger.LogDebug("Session expired, re-authenticating");
            _isAuthenticated = false;
        }

        _logger.LogDebug("Authenticating to SonicWall web UI at {Url}", _baseUrl);

        // Step 1: GET the login form (auth1.html) to extract challenge/id parameters
        var loginFormResponse = await _httpClient.GetAsync("/auth1.html", ct).ConfigureAwait(false);
        var loginFormHtml = await loginFormResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        _logger.LogDebug("Retrieved login form (status: {Status}, length: {Length}), extracting parameters", loginFormResponse.StatusCode, loginFormHtml.Length);

        // Log cookies after GET
        var preAuthCookies = _cookieContainer.GetCookies(new Uri(_baseUrl));
        _logger.LogDebug("Cookies after fetching login form: {Count}", preAuthCookies.Count);
        foreach (Cookie cookie in preAuthCookies)
            _logger.LogDebug("Pre-auth cookie: {Name} ({Length} chars)", cookie.Name, cookie.Value.Length);

        // SonicOS 6.x uses PARAM1 (challenge) and ID fields in the login form
        // Extract them from the HTML form
        var param1Match = System.Text.RegularExpressions.Regex.Match(
            loginFormHtml,
            "NAME=\"param1\"\\s+VALUE=\"([^\"]+)\"",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        var param2Match = System.Text.RegularExpressions.Regex.Match(
            loginFormHtml,
            "NAME=\"param2\"\\s+VALUE=\"([^\"]+)\"",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        var idMatch = System.Text.RegularExpressions.Regex.Match(
            loginFormHtml,
            "name=\"id\"\\s+value=\"([^\"]+)\"",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // Also try to extract the form action URL
        var actionMatch = System.Text.RegularExpressions.Regex.Match(
            loginFormHtml,
            "<FORM[^>]+ACTION=\"([^\"]+)\"",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        if (actionMatch.Success)
            _logger.LogDebug("Form action from HTML: {Action}", actionMatch.Groups[1].Value);

        // All three values are required. Because the exception is an HttpRequestException,
        // TestConnectionAsync reports it as "Connection failed".
        if (!param1Match.Success || !param2Match.Success || !idMatch.Success)
        {
            _logger.LogError("Failed to extract required form parameters from login page");
            throw new HttpRequestException("Failed to parse SonicWall login form. The device may use a different authentication method.");
        }

        var param1 = param1Match.Groups[1].Value;  // Challenge
        var param2 = param2Match.Groups[1].Value;  // Param2 for PageSeed computation
        var id = idMatch.Groups[1].Value;           // Random session ID for the auth page

        _logger.LogDebug("Extracted form parameters: param1={Param1}, param2={Param2}, id={Id}", 
            param1.Length > 8 ? param1[..8] + "..." : param1,
            param2.Length > 8 ? param2[..8] + "..." : param2,
            id);

        // SonicOS 6.x uses CHAP-like authentication
        // digest = MD5(id + password + param1)
        // The id is hex-encoded, so we need to decode it into bytes and then hash
        var idBytes = Convert.FromHexString(id);
        var passwordBytes = System.Text.Encoding.UTF8.GetBytes(_password);
        var challengeBytes = Convert.FromHexString(param1);

        // The buffer layout is [id bytes][password bytes][challenge bytes]. Example: a
        // 16-character hex id (8 bytes), a 3-byte password and a 32-character hex param1 (16
        // bytes) make a 27-byte buffer, whose MD5 is 16 bytes, or 32 lowercase hex characters.
        var concatenated = new byte[idBytes.Length + passwordBytes.Length + challengeBytes.Length];
        idBytes.CopyTo(concatenated, 0);
        passwordBytes.CopyTo(concatenated, idBytes.Length);
        challengeBytes.CopyTo(concatenated, idBytes.Length + passwordBytes.Length);

        var digestHash = System.Security.Cryptography.MD5.HashData(concatenated);
        var digest = Convert.ToHexString(digestHash).ToLowerInvariant();

        _logger.LogDebug("CHAP digest: id({IdLen}b) + pass({PassLen}b) + chal({ChalLen}b) = {DigestLen} chars", 
            idBytes.Length, passwordBytes.Length, challengeBytes.Length, digest.Length);

        // Step 2: POST to /auth.cgi with credentials
        var authData = new FormUrlEncodedContent(
        [
            new KeyValuePair<string, string>("uName", _username),
            new KeyValuePair<string, string>("digest", digest),
            new KeyValuePair<string, string>("pwd", ""),   // Password is encoded in digest, not sent in plaintext
            new KeyValuePair<string, string>("pass", ""),
            new KeyValuePair<string, string>("param1", param1),
            new KeyValuePair<string, string>("id", id)
        ]);

        var request = new HttpRequestMessage(HttpMethod.Post, "/auth.cgi")
        {
            Content = authData
        };

        // The Referer and Origin headers name the login page, as a browser post from that page
        // would.
        request.Headers.Add("Referer", $"{_baseUrl}/auth1.html");
        request.Headers.Add("Origin", _baseUrl);

        var authResponse = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        var authResult = await authResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        // LOG FULL RESPONSE for diagnostics
        _logger.LogDebug("=== AUTH.CGI RESPONSE ===");
        _logger.LogDebug("Status: {Status}, Final URI: {Uri}", authResponse.StatusCode, authResponse.RequestMessage?.RequestUri);
        _logger.LogDebug("Response Headers:");
        foreach (var header in authResponse.Headers)
            _logger.LogDebug("  {Name}: {Value}", header.Key, string.Join(", ", header.Value));
        foreach (var header in authResponse.Content.Headers)
            _logger.LogDebug("  {Name}: {Value}", header.Key, string.Join(", ", header.Value));
        // The body is logged up to 2000 characters, with a truncation marker beyond that.
        _logger.LogDebug("Response Body ({Length} chars):\n{Body}", authResult.Length, authResult.Length > 2000 ? authResult[..2000] + "\n... (truncated)" : authResult);

        // SonicWall returns JavaScript with encrypted session: var sessIdStr = "xxxx_0_xxxx";
        var sessIdMatch = System.Text.RegularExpressions.Regex.Match(
            authResult,
            "var\\s+sessIdStr\\s*=\\s*\"([^\"]+)\"",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // The target URL defaults to "main.html" and is only logged; no request is made to it.
        var urlMatch = System.Text.RegularExpressions.Regex.Match(
            authResult,
            "var\\s+url\\s*=\\s*'([^']+)'",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // Any response without a sessIdStr assignment is treated as a failed login.
        if (!sessIdMatch.Success)
        {
            _logger.LogError("Auth succeeded but no session ID returned");
            throw new HttpRequestException("Authentication failed - no session ID in response");
        }

        var encryptedSessId = sessIdMatch.Groups[1].Value;
        var targetUrl = urlMatch.Success ? urlMatch.Groups[1].Value : "main.html";
        _logger.LogDebug("Encrypted sessIdStr: {SessId}", encryptedSessId.Length > 50 ? encryptedSessId[..50] + "..." : encryptedSessId);
        _logger.LogDebug("Target URL from auth response: {Url}", targetUrl);

        // Decrypt the session ID using PageSeed derived from Param2
        var pageSeedHex = SonicWallCrypto.ComputePageSeedHex(param2, _password);
        _logger.LogDebug("Computed PageSeed (hex): {Seed}", pageSeedHex[..16] + "...");

        _sessionToken = SonicWallCrypto.DecryptSessionId(encryptedSessId, pageSeedHex, _password);
        if (string.IsNullOrEmpty(_sessionToken))
        {
            _logger.LogError("Failed to decrypt session ID");
            throw new HttpRequestException("Authentication failed - could not decrypt session ID");
        }

        _logger.LogDebug("Decrypted session ID ({Length} chars)", _sessionToken.Length);

        // Manually set the SessId cookie so all subsequent requests are authenticated
        var baseUri = new Uri(_baseUrl);
        // Added by hand with path "/" for the base URI, so the handler sends SessId on every later
        // request to this host; a new login replaces the earlier cookie with the same name and
        // path.
        _cookieContainer.Add(baseUri, new Cookie("SessId", _sessionToken, "/"));
        _logger.LogDebug("Set SessId cookie with decrypted session");

        // Log what cookies we now have
        var postAuthCookies = _cookieContainer.GetCookies(baseUri);
        _logger.LogDebug("Cookies after manual set: {Count}", postAuthCookies.Count);
        foreach (Cookie cookie in postAuthCookies)
            _logger.LogDebug("Cookie: {Name} ({Length} chars)", cookie.Name, cookie.Value.Length);

        // Verify session works
        var verifyEndpoint = "/getJsonData.json?dataSet=dhcpServerLeases";
        // The same probe the fast path uses. Here too only the text "expired session" counts as
        // failure.
        var verifyResponse = await _httpClient.GetAsync(verifyEndpoint, ct).ConfigureAwait(false);
        var verifyContent = await verifyResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        _logger.LogDebug("Verify response: {Json}", verifyContent.Length > 300 ? verifyContent[..300] : verifyContent);

        if (verifyContent.Contains("expired session", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError("Authentication succeeded but session not being maintained");
            throw new HttpRequestException("Authentication failed - session not being maintained. The device may require browser-based session binding.");
        }

        // Set last, so a failure at any earlier step leaves the flag false and the next call runs
        // a full login again.
        _isAuthenticated = true;
        _logger.LogInformation("Successfully authenticated to SonicWall via /auth.cgi");
    }

    /// <summary>
    /// Disposing the HttpClient also disposes the handler it was constructed with; a second call
    /// does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _httpClient.Dispose();
        _disposed = true;
    }
}
