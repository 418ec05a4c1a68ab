/*
 * Collects timing data for a network scan and writes it as plain text to scan-performance.log
 * under the local application data folder. Callers wrap work in TimeOperation. The returned timer
 * reports its elapsed time to RecordTiming when it is disposed. LogEvent records point-in-time
 * markers, and Reset starts a new scan by clearing stored timings and restarting the scan
 * stopwatch. LogScanSummary then turns the stored timings into per-operation, slowest-ten and
 * per-phase tables. Every line passes through WriteToFile, which serializes appends with one
 * shared lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Perceptron.Services.Discovery;

/// <summary>
/// High-precision performance logger for scan operations.
/// Writes detailed timing information to a dedicated log file.
/// </summary>
public class ScanPerformanceLogger : IScanPerformanceLogger
{
    private readonly ILogger<ScanPerformanceLogger> _logger;
    private readonly string _logFilePath;
    /// <summary>
    /// Holds every duration recorded per operation name since the last Reset. RecordTiming appends
    /// to each list under a lock taken on that list.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<OperationTiming>> _timings = new();
    private readonly ConcurrentBag<LogEntry> _events = new();
    /// <summary>
    /// Measures time since the last Reset. The constructor does not start it, so before the first
    /// Reset every "+Nms" offset and the summary total read 0.
    /// </summary>
    private readonly Stopwatch _scanStopwatch = new();
    /// <summary>
    /// Serializes file appends from concurrent operations so their lines do not interleave within
    /// this instance.
    /// </summary>
    private readonly object _fileLock = new();

    private class OperationTiming
    {
        public string OperationName { get; init; } = "";
        public double DurationMs { get; init; }
        public string? Context { get; init; }
        public DateTime Timestamp { get; init; }
    }

    private class LogEntry
    {
        public DateTime Timestamp { get; init; }
        public long ElapsedMs { get; init; }
        public string EventName { get; init; } = "";
        public string? Details { get; init; }
    }

    public ScanPerformanceLogger(ILogger<ScanPerformanceLogger> logger)
    {
        _logger = logger;

        // Write to Logs folder with timestamp
        var logsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Perceptron",
            "Logs");

        // Creating the folder does nothing if it already exists. The file name is fixed, so each
        // session appends to the same file, separated by the header written below.
        Directory.CreateDirectory(logsDir);
        _logFilePath = Path.Combine(logsDir, "scan-performance.log");

        // Write header
        WriteToFile($"\n{new string('=', 80)}");
        WriteToFile($"Perceptron Scan Performance Log - Session Started: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        WriteToFile($"{new string('=', 80)}\n");
    }

    public void Reset()
    {
        _timings.Clear();
        _events.Clear();
        // Restart zeroes the stopwatch and starts it again, so offsets in later lines count from
        // this call.
        _scanStopwatch.Restart();

        WriteToFile($"\n{new string('-', 80)}");
        WriteToFile($"NEW SCAN STARTED: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        WriteToFile($"{new string('-', 80)}");
    }

    public IDisposable TimeOperation(string operationName, string? context = null)
    {
        // Timing starts here. The caller must dispose the result, usually through a using block,
        // for a timing to be recorded; a timer that is never disposed records nothing.
        return new OperationTimer(this, operationName, context);
    }

    public void LogEvent(string eventName, string? details = null)
    {
        var entry = new LogEntry
        {
            Timestamp = DateTime.Now,
            ElapsedMs = _scanStopwatch.ElapsedMilliseconds,
            EventName = eventName,
            Details = details
        };

        _events.Add(entry);

        // Elapsed time is right-aligned in six characters. For example, 1234 ms with event
        // "PingDone" and no details gives "[+  1234ms] EVENT: PingDone".
        var message = details != null
            ? $"[+{entry.ElapsedMs,6}ms] EVENT: {eventName} - {details}"
            : $"[+{entry.ElapsedMs,6}ms] EVENT: {eventName}";

        WriteToFile(message);
        _logger.LogDebug("PERF: {Message}", message);
    }

    public void LogScanSummary()
    {
        // Read once so the header and every phase percentage use the same total.
        var totalMs = _scanStopwatch.ElapsedMilliseconds;

        var summary = new System.Text.StringBuilder();
        summary.AppendLine();
        summary.AppendLine($"{new string('=', 80)}");
        summary.AppendLine($"SCAN PERFORMANCE SUMMARY - Total Time: {totalMs}ms ({totalMs / 1000.0:F2}s)");
        summary.AppendLine($"{new string('=', 80)}");
        summary.AppendLine();

        // Operation breakdown
        summary.AppendLine($"{"Operation",-40} {"Count",8} {"Total ms",12} {"Avg ms",10} {"Min ms",10} {"Max ms",10}");
        summary.AppendLine($"{new string('-', 40),-40} {new string('-', 8),8} {new string('-', 12),12} {new string('-', 10),10} {new string('-', 10),10} {new string('-', 10),10}");

        // Rows are ordered by the total time spent under each name, largest first.
        foreach (var kvp in _timings.OrderByDescending(x => x.Value.Sum(t => t.DurationMs)))
        {
            var ops = kvp.Value;
            var total = ops.Sum(t => t.DurationMs);
            var avg = ops.Average(t => t.DurationMs);
            var min = ops.Min(t => t.DurationMs);
            var max = ops.Max(t => t.DurationMs);

            // Durations of 10, 30 and 50 ms print Count 3, Total 90, Avg 30.0, Min 10 and Max 50.
            summary.AppendLine($"{kvp.Key,-40} {ops.Count,8} {total,12:F0} {avg,10:F1} {min,10:F0} {max,10:F0}");
        }

        // Top 10 slowest individual operations
        var top10 = _timings
            .SelectMany(kvp => kvp.Value.Select(t => new { Operation = kvp.Key, t.DurationMs, t.Context }))
            .OrderByDescending(x => x.DurationMs)
            .Take(10)
            .ToList();

        // The query above flattens the timings of all names and keeps the ten longest single runs,
        // each with its context. With no timings recorded, this section is left out.
        if (top10.Count > 0)
        {
            summary.AppendLine();
            summary.AppendLine("TOP 10 SLOWEST OPERATIONS:");
            summary.AppendLine($"{new string('-', 80)}");
            foreach (var op in top10)
            {
                var contextInfo = op.Context != null ? $" ({op.Context})" : "";
                summary.AppendLine($"  {op.DurationMs,8:F0}ms - {op.Operation}{contextInfo}");
            }
        }

        // Calculate phase breakdown
        summary.AppendLine();
        summary.AppendLine("PHASE BREAKDOWN:");
        summary.AppendLine($"{new string('-', 80)}");

        // A phase claims every operation name that starts with one of its prefixes, compared
        // case-insensitively, so "PortScanTcp" counts under Port Scanning. Names that match no
        // prefix appear only in the tables above.
        var phases = new[]
        {
            ("ARP Cache", new[] { "ArpCache" }),
            ("Multicast Discovery", new[] { "mDNS", "SSDP", "NetBIOS", "LLMNR" }),
            ("Host Scanning", new[] { "HostScan", "PingScan", "ArpScan" }),
            ("Port Scanning", new[] { "PortScan" }),
            ("Banner Grabbing", new[] { "BannerGrab" }),
            ("Enrichment", new[] { "Enrich", "TxtParse", "NameScoring", "Classification", "VendorProfile" }),
            ("DNS Lookup", new[] { "DnsLookup" })
        };

        foreach (var (phaseName, prefixes) in phases)
        {
            var phaseOps = _timings
                .Where(kvp => prefixes.Any(p => kvp.Key.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                .SelectMany(kvp => kvp.Value)
                .ToList();

            // A phase with no matching operations gets no line.
            if (phaseOps.Count > 0)
            {
                var phaseTotal = phaseOps.Sum(t => t.DurationMs);
                // Durations are summed, so the share can exceed 100% when timed operations
                // overlap. For example, 2500 ms of phase work in a 10000 ms scan prints 25.0%. A
                // totalMs of 0 (no Reset yet) gives 0 instead of a division by zero.
                var phasePct = totalMs > 0 ? (phaseTotal / totalMs * 100) : 0;
                summary.AppendLine($"  {phaseName,-25} {phaseTotal,8:F0}ms ({phasePct,5:F1}%)");
            }
        }

        summary.AppendLine();
        summary.AppendLine($"{new string('=', 80)}");

        var summaryText = summary.ToString();
        // The summary is written in one append so it stays together in the file.
        WriteToFile(summaryText);

        _logger.LogInformation("Scan completed in {TotalMs}ms. See {LogPath} for details", totalMs, _logFilePath);
    }

    internal void RecordTiming(string operationName, double durationMs, string? context)
    {
        var timing = new OperationTiming
        {
            OperationName = operationName,
            DurationMs = durationMs,
            Context = context,
            Timestamp = DateTime.Now
        };

        // The first timing for a name creates a one-element list. Later timings are appended under
        // a lock on that list, because List<T> is not thread-safe.
        _timings.AddOrUpdate(
            operationName,
            _ => new List<OperationTiming> { timing },
            (_, list) =>
            {
                lock (list)
                {
                    list.Add(timing);
                }
                return list;
            });

        // The offset is the scan time at which the operation finished, because RecordTiming runs
        // when the timer is disposed.
        var message = context != null
            ? $"[+{_scanStopwatch.ElapsedMilliseconds,6}ms] {operationName}: {durationMs:F0}ms ({context})"
            : $"[+{_scanStopwatch.ElapsedMilliseconds,6}ms] {operationName}: {durationMs:F0}ms";

        WriteToFile(message);

        // Also log slow operations (>1000ms) to console
        if (durationMs > 1000)
        {
            _logger.LogDebug("PERF SLOW: {Operation} took {Duration}ms{Context}",
                operationName, durationMs, context != null ? $" ({context})" : "");
        }
    }

    /// <summary>
    /// A write error, such as a locked file or a missing permission, is logged as a warning and
    /// swallowed, so logging problems never reach the scan.
    /// </summary>
    private void WriteToFile(string message)
    {
        try
        {
            lock (_fileLock)
            {
                File.AppendAllText(_logFilePath, message + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write to performance log");
        }
    }

    /// <summary>
    /// One instance is created per TimeOperation call. Its stopwatch runs independently of the scan
    /// stopwatch.
    /// </summary>
    private class OperationTimer : IDisposable
    {
        private readonly ScanPerformanceLogger _logger;
        private readonly string _operationName;
        private readonly string? _context;
        private readonly Stopwatch _stopwatch;

        public OperationTimer(ScanPerformanceLogger logger, string operationName, string? context)
        {
            _logger = logger;
            _operationName = operationName;
            _context = context;
            _stopwatch = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            // Elapsed.TotalMilliseconds keeps sub-millisecond precision. The per-line log rounds
            // it to whole milliseconds, while the summary average shows one decimal.
            _logger.RecordTiming(_operationName, _stopwatch.Elapsed.TotalMilliseconds, _context);
        }
    }
}
