using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Scores the names each discovery source gave a device and shows the best one. Addresses, MACs and
/// hardware ids are no names; a source the user chose in the inspector keeps its name.
/// </summary>
public partial class NameScoringService : INameScoringService
{
    // Sources by how likely their name is one a person gave the device. The labels mDNS, DNS, UPnP and
    // SMB are the inspector's name-source choices.
    private static readonly (string Source, int Score, Func<Device, string?> Name)[] Sources =
    [
        ("mDNS", 90, d => d.MdnsName),
        ("SNMP", 85, d => d.SnmpSysName),
        ("OvrC", 80, GetOvrCName),
        ("UPnP", 75, d => d.UpnpName),
        ("DNS", 70, d => d.DnsName),
        ("SMB", 65, d => d.SmbName),
        ("Current", 50, d => d.DeviceName),
    ];

    // MACs with or without separators, and runs of hex digits such as serials and hardware ids.
    [GeneratedRegex(@"^([0-9a-f]{2}[:.-]?){5}[0-9a-f]{2}$|^[0-9a-f:_-]{8,}$|^\d+$", RegexOptions.IgnoreCase)]
    private static partial Regex HardwareIdRegex();

    public List<NameCandidate> ScoreNames(Device device) =>
        Sources.Select(s => (s.Source, s.Score, Name: s.Name(device)?.Trim()))
            .Where(s => !string.IsNullOrEmpty(s.Name) && !IsJunk(s.Name))
            .Select(s => new NameCandidate { Source = s.Source, Name = s.Name!, Score = s.Score + Quality(s.Name!) })
            .OrderByDescending(c => c.Score)
            .DistinctBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public string? SelectBestName(Device device) => Select(device, ScoreNames(device))?.Name;

    public void ApplyNameScoring(Device device)
    {
        var candidates = ScoreNames(device);
        var selected = Select(device, candidates);
        device.NameCandidates = JsonSerializer.Serialize(
            candidates.Select(c => c with { IsSelected = c == selected }).ToList(),
            PerceptronJsonContext.Default.ListNameCandidate);
        if (selected != null)
            device.DeviceName = selected.Name;
    }

    // The user's source when it has a name (SelectedNameSource "Auto" matches none), else the best.
    private static NameCandidate? Select(Device device, List<NameCandidate> candidates) =>
        candidates.FirstOrDefault(c => c.Source == device.SelectedNameSource) ?? candidates.FirstOrDefault();

    private static bool IsJunk(string name) =>
        IPAddress.TryParse(name, out _)
        || HardwareIdRegex().IsMatch(name)
        || name.StartsWith("RINCON_", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("ESP_", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
        || name.Equals("localhost", StringComparison.OrdinalIgnoreCase);

    // Friendly names have spaces; names mostly made of digits are ids.
    private static int Quality(string name) =>
        (name.Contains(' ') ? 10 : 0) - (name.Count(char.IsDigit) > name.Count(char.IsLetter) ? 30 : 0);

    private static string? GetOvrCName(Device device)
    {
        if (string.IsNullOrEmpty(device.RawDiscoveryData))
            return null;
        try
        {
            using var raw = JsonDocument.Parse(device.RawDiscoveryData);
            return raw.RootElement.TryGetProperty("ovrc", out var ovrc) && ovrc.TryGetProperty("name", out var name)
                ? name.GetString()
                : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
