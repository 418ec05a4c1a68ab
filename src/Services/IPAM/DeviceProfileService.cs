using System.Text.Json;
using Microsoft.Extensions.Logging;
using Perceptron.Models;
using Perceptron.Models.IPAM;
using Perceptron.Services.Data;
using Perceptron.Services.Discovery;

namespace Perceptron.Services.IPAM;

/// <summary>
/// Service for managing device profiles and matching devices to profiles.
/// </summary>
public class DeviceProfileService : IDeviceProfileService
{
    /// <summary>
    /// Ports from here up are dynamic (ephemeral) ports and say nothing about the device.
    /// </summary>
    private const int FirstDynamicPort = 49152;

    private readonly IDeviceProfileRepository _repository;
    private readonly ILogger<DeviceProfileService> _logger;

    /// <summary>
    /// Enabled profiles, highest Priority first, as GetActiveByPriorityAsync returns them. The
    /// list is replaced, never changed, so matching can read it while a refresh runs.
    /// </summary>
    private List<DeviceProfile> _activeProfiles = new();

    public DeviceProfileService(
        IDeviceProfileRepository repository,
        ILogger<DeviceProfileService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    public event EventHandler? ProfilesChanged;

    /// <inheritdoc />
    public async Task<List<DeviceProfile>> GetAllProfilesAsync()
    {
        return await _repository.GetAllAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<DeviceProfile?> GetProfileByIdAsync(int id)
    {
        return await _repository.GetByIdAsync(id).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<DeviceProfile?> GetProfileByNameAsync(string name)
    {
        return await _repository.GetByNameAsync(name).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<DeviceProfile> SaveProfileAsync(DeviceProfile profile)
    {
        // An Id of 0 marks a new profile; the repository assigns the real Id on insert.
        if (profile.Id == 0)
        {
            profile.CreatedAt = DateTime.UtcNow;
            profile.Id = await _repository.InsertAsync(profile).ConfigureAwait(false);
        }
        else
        {
            await _repository.UpdateAsync(profile).ConfigureAwait(false);
        }

        await RefreshCacheAsync().ConfigureAwait(false);
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
        return profile;
    }

    /// <inheritdoc />
    public async Task DeleteProfileAsync(int id)
    {
        // The repository leaves built-in profiles in place.
        await _repository.DeleteAsync(id).ConfigureAwait(false);
        await RefreshCacheAsync().ConfigureAwait(false);
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public Task<DeviceProfile?> MatchDeviceAsync(Device device)
    {
        var mdnsServices = ServiceInfo.ParseServices(device.Services).Select(s => s.Name);
        var openPorts = ParseOpenPorts(device.OpenPorts).Where(p => p < FirstDynamicPort);
        return MatchDeviceAsync(device.Vendor, device.Model, device.DeviceType, mdnsServices, openPorts);
    }

    /// <summary>
    /// Works on the cached profiles only, since it runs once per device. A profile matches when
    /// any of its rules matches; the first match in priority order wins. Rules that need data
    /// these arguments do not carry (MAC prefix, UPnP, mDNS TXT, hostname) are ignored.
    /// </summary>
    public Task<DeviceProfile?> MatchDeviceAsync(
        string vendor,
        string model,
        string deviceType,
        IEnumerable<string> mdnsServices,
        IEnumerable<int> openPorts)
    {
        var services = mdnsServices.ToList();
        var ports = openPorts.ToHashSet();

        foreach (var profile in _activeProfiles)
        {
            foreach (var rule in profile.Rules)
            {
                var matches = rule.Type switch
                {
                    DetectionRuleType.Vendor => Contains(vendor, rule.Value),
                    DetectionRuleType.Model => Contains(model, rule.Value),
                    DetectionRuleType.DeviceType => Contains(deviceType, rule.Value),
                    DetectionRuleType.MdnsService => services.Any(s => Contains(s, rule.Value)),
                    DetectionRuleType.OpenPort => int.TryParse(rule.Value, out var port) && ports.Contains(port),
                    _ => false
                };
                if (matches)
                {
                    return Task.FromResult<DeviceProfile?>(profile);
                }
            }
        }

        return Task.FromResult<DeviceProfile?>(null);
    }

    /// <inheritdoc />
    public async Task InitializeBuiltInProfilesAsync()
    {
        foreach (var profile in CreateBuiltInProfiles())
        {
            if (await _repository.ExistsByNameAsync(profile.Name).ConfigureAwait(false))
            {
                continue;
            }

            profile.CreatedAt = DateTime.UtcNow;
            profile.Id = await _repository.InsertAsync(profile).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task LoadAsync()
    {
        await InitializeBuiltInProfilesAsync().ConfigureAwait(false);
        await RefreshCacheAsync().ConfigureAwait(false);
        _logger.LogInformation("Loaded {Count} active device profiles", _activeProfiles.Count);
    }

    private async Task RefreshCacheAsync()
    {
        _activeProfiles = await _repository.GetActiveByPriorityAsync().ConfigureAwait(false);
    }

    private static bool Contains(string? text, string value)
    {
        return !string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(value)
            && text.Contains(value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// OpenPorts holds the port scan as JSON, e.g. [{"Port":80,"Protocol":"TCP","ServiceName":"HTTP"}].
    /// Empty or unreadable text gives no ports.
    /// </summary>
    private List<int> ParseOpenPorts(string openPortsJson)
    {
        if (string.IsNullOrWhiteSpace(openPortsJson)) return new List<int>();

        try
        {
            var ports = JsonSerializer.Deserialize<List<OpenPort>>(openPortsJson);
            return ports?.Select(p => p.Port).ToList() ?? new List<int>();
        }
        catch (JsonException ex)
        {
            _logger.LogDebug(ex, "Could not parse open ports JSON");
            return new List<int>();
        }
    }

    /// <summary>
    /// The profiles created on first start. User profiles get Priority 100 by default, so they are
    /// tried before all of these. The octet ranges do not overlap.
    /// </summary>
    private static List<DeviceProfile> CreateBuiltInProfiles()
    {
        return new List<DeviceProfile>
        {
            BuiltIn("Infrastructure", "Routers, switches, firewalls and access points", 90, 1, 19, "net-{Octet}",
                Rule(DetectionRuleType.DeviceType, "Router"),
                Rule(DetectionRuleType.DeviceType, "Switch"),
                Rule(DetectionRuleType.DeviceType, "Firewall"),
                Rule(DetectionRuleType.DeviceType, "Access Point")),
            BuiltIn("Servers", "Servers and NAS", 85, 20, 39, "server-{Octet}",
                Rule(DetectionRuleType.DeviceType, "Server"),
                Rule(DetectionRuleType.DeviceType, "NAS"),
                Rule(DetectionRuleType.Vendor, "Synology"),
                Rule(DetectionRuleType.Vendor, "QNAP")),
            BuiltIn("Printers", "Printers and scanners", 80, 40, 49, "printer-{Octet}",
                Rule(DetectionRuleType.DeviceType, "Printer"),
                Rule(DetectionRuleType.MdnsService, "_ipp._tcp"),
                Rule(DetectionRuleType.MdnsService, "_printer._tcp"),
                Rule(DetectionRuleType.OpenPort, "9100")),
            BuiltIn("Cameras", "Cameras and doorbells", 75, 50, 69, "camera-{Octet}",
                Rule(DetectionRuleType.DeviceType, "Camera"),
                Rule(DetectionRuleType.DeviceType, "Doorbell"),
                Rule(DetectionRuleType.OpenPort, "554")),
            BuiltIn("Audio/Video", "Speakers, TVs and streaming players", 70, 70, 99, "av-{Octet}",
                Rule(DetectionRuleType.DeviceType, "Speaker"),
                Rule(DetectionRuleType.DeviceType, "Streaming Media Player"),
                Rule(DetectionRuleType.DeviceType, "Voice Assistant"),
                Rule(DetectionRuleType.DeviceType, "TV"),
                Rule(DetectionRuleType.MdnsService, "_airplay._tcp"),
                Rule(DetectionRuleType.MdnsService, "_raop._tcp"),
                Rule(DetectionRuleType.MdnsService, "_googlecast._tcp"),
                Rule(DetectionRuleType.MdnsService, "_sonos._tcp"),
                Rule(DetectionRuleType.MdnsService, "_roku._tcp")),
            BuiltIn("IoT", "Smart home devices", 65, 100, 149, "iot-{Octet}",
                Rule(DetectionRuleType.DeviceType, "Thermostat"),
                Rule(DetectionRuleType.DeviceType, "Smoke Detector"),
                Rule(DetectionRuleType.DeviceType, "Sensor"),
                Rule(DetectionRuleType.DeviceType, "Energy Monitor"),
                Rule(DetectionRuleType.DeviceType, "EV Charger"),
                Rule(DetectionRuleType.MdnsService, "_hap._tcp"),
                Rule(DetectionRuleType.MdnsService, "_hue._tcp"),
                Rule(DetectionRuleType.MdnsService, "_matter._tcp"),
                Rule(DetectionRuleType.MdnsService, "_kasa._tcp")),
            BuiltIn("Workstations", "Desktops and laptops", 60, 150, 199, "{Name}",
                Rule(DetectionRuleType.DeviceType, "Computer"),
                Rule(DetectionRuleType.MdnsService, "_rfb._tcp"),
                Rule(DetectionRuleType.OpenPort, "3389"))
        };
    }

    private static DeviceProfile BuiltIn(
        string name, string description, int priority, byte startOctet, byte endOctet, string template,
        params DetectionRule[] rules)
    {
        return new DeviceProfile
        {
            Name = name,
            Description = description,
            Priority = priority,
            IpRangeStartOctet = startOctet,
            IpRangeEndOctet = endOctet,
            DescriptionTemplate = template,
            Rules = rules.ToList(),
            IsBuiltIn = true
        };
    }

    private static DetectionRule Rule(DetectionRuleType type, string value)
    {
        return new DetectionRule { Type = type, Value = value };
    }
}
