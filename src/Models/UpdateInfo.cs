namespace Perceptron.Models;

/// <summary>
/// An application update found by the update service.
/// </summary>
public record UpdateInfo(Version CurrentVersion, Version AvailableVersion, string? ReleaseNotesUrl, string? DownloadUrl, long FileSize)
{
    public bool IsNewerVersion => AvailableVersion > CurrentVersion;
}
