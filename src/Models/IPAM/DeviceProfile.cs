namespace Perceptron.Models.IPAM;

/// <summary>
/// A device category with its detection rules, IP range and naming template (row of DeviceProfiles).
/// </summary>
public class DeviceProfile
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int Priority { get; set; } = 100;
    public List<DetectionRule> Rules { get; set; } = new();
    public string? IpRangeStart { get; set; }
    public string? IpRangeEnd { get; set; }
    public byte IpRangeStartOctet { get; set; }
    public byte IpRangeEndOctet { get; set; }
    public string DescriptionTemplate { get; set; } = "{Name}";
    public int DefaultLeaseTime { get; set; }
    public string? Color { get; set; }
    public string? Icon { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool IsBuiltIn { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
}

/// <summary>
/// One condition of a device profile; Key is the TXT key for MdnsTxt rules (Value then holds its value).
/// </summary>
public class DetectionRule
{
    public DetectionRuleType Type { get; set; }
    public string Value { get; set; } = string.Empty;
    public string? Key { get; set; }
}

public class IpAllocation
{
    public string IpAddress { get; set; } = string.Empty;
    public string SuggestedName { get; set; } = string.Empty;
    public string? ProfileName { get; set; }
}

public class IpAvailabilityResult
{
    public string IpAddress { get; set; } = string.Empty;
    public bool IsAvailable { get; set; }
    public IpUnavailableReason? Reason { get; set; }
    public string? ConflictDescription { get; set; }
}
