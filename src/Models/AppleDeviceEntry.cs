namespace Perceptron.Models;

/// <summary>
/// Represents a cached entry for an Apple device model returned by LXMLab/TheAppleWiki.
/// </summary>
public class AppleDeviceEntry
{
    /// <summary>
    /// Gets or sets the primary identifier assigned by LXMLab for the model.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the model identifier reported by the device (e.g., iPhone14,6).
    /// </summary>
    public string ModelIdentifier { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the friendly device name (e.g., iPhone SE Gen. 3).
    /// </summary>
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the device type or category (e.g., iPhone, iPad, Mac).
    /// </summary>
    public string? DeviceType { get; set; }

    /// <summary>
    /// Gets or sets the additional generation or variant designator (e.g., A2296).
    /// </summary>
    public string? Generation { get; set; }

    /// <summary>
    /// Gets or sets the release year reported by TheAppleWiki, if available.
    /// </summary>
    public int? ReleaseYear { get; set; }

    /// <summary>
    /// Gets or sets the timestamp Perceptron last updated this entry.
    /// </summary>
    public string LastUpdated { get; set; } = string.Empty;
}
