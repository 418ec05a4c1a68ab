using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Parses the output of macOS dns-sd (-B browse, -L lookup, -Q query) for MacOsMdnsScanner.
/// </summary>
public static class DnsSdOutputParser
{
    public record ServiceInstance(string InstanceName, string ServiceType, string Domain);

    // "12:00:00.123  Add        3   4 local.               _http._tcp.          My Printer"
    private static readonly Regex BrowseRow = new(@"^\s*\S+\s+Add\s+\d+\s+\d+\s+(\S+)\s+(\S+)\s+(.+?)\s*$", RegexOptions.Multiline);
    // "... My\032Printer._http._tcp.local. can be reached at MyPrinter.local.:80 (interface 4)"
    private static readonly Regex ReachedAt = new(@"can be reached at (\S+?)\.?:(\d+)");
    private static readonly Regex TxtPair = new(@"([^\s=]+)=((?:\\.|\S)*)");
    // "12:00:00.300  Add  40000002       4  MyPrinter.local.   Addr   IN     192.168.1.20"
    private static readonly Regex QueryRow = new(@"^\s*\S+\s+Add\s+\S+\s+\d+\s+\S+\s+(\S+)\s+IN\s+(\S+)\s*$", RegexOptions.Multiline);

    /// <summary>
    /// The instances that "dns-sd -B" reports as added (service type without its trailing dot).
    /// </summary>
    public static IEnumerable<ServiceInstance> ParseBrowseOutput(string output) =>
        BrowseRow.Matches(output)
            .Select(m => new ServiceInstance(m.Groups[3].Value, m.Groups[2].Value.TrimEnd('.'), m.Groups[1].Value))
            .Distinct();

    /// <summary>
    /// Host name (without the trailing dot), port and TXT pairs of the first "can be reached at" line of
    /// "dns-sd -L"; the TXT pairs are on the line after it. Null when nothing was reached.
    /// </summary>
    public static (string Hostname, int Port, IDictionary<string, string> TxtRecords)? ParseLookupOutput(string output)
    {
        var lines = output.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var match = ReachedAt.Match(lines[i]);
            if (!match.Success)
                continue;

            var txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (i + 1 < lines.Length)
            {
                foreach (Match pair in TxtPair.Matches(lines[i + 1]))
                    txt.TryAdd(pair.Groups[1].Value, pair.Groups[2].Value.Replace("\\ ", " "));
            }
            return (match.Groups[1].Value, int.Parse(match.Groups[2].Value), txt);
        }
        return null;
    }

    /// <summary>
    /// The first IPv4 address that "dns-sd -Q host A" reports.
    /// </summary>
    public static IPAddress? ParseQueryOutput(string output) =>
        QueryRow.Matches(output)
            .Where(m => m.Groups[1].Value == "Addr")
            .Select(m => IPAddress.TryParse(m.Groups[2].Value, out var ip) ? ip : null)
            .FirstOrDefault(ip => ip?.AddressFamily == AddressFamily.InterNetwork);

    /// <summary>
    /// The host name (without the trailing dot) that "dns-sd -Q name PTR" reports.
    /// </summary>
    public static string? ParsePtrQueryOutput(string output) =>
        QueryRow.Matches(output)
            .Where(m => m.Groups[1].Value == "PTR")
            .Select(m => m.Groups[2].Value.TrimEnd('.'))
            .FirstOrDefault();
}
