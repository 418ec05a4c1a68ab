using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for scoring and selecting the best device name from multiple sources.
/// Implements GSA-style name scoring logic: filters invalid names, scores by source and validity.
/// </summary>
public interface INameScoringService
{
    /// <summary>
    /// Scores all available name candidates for a device.
    /// </summary>
    /// <param name="device">The device to score names for.</param>
    /// <returns>List of name candidates, ordered by score (highest first).</returns>
    List<NameCandidate> ScoreNames(Device device);

    /// <summary>
    /// Selects the best name for a device based on scoring.
    /// </summary>
    /// <param name="device">The device to select a name for.</param>
    /// <returns>The best name, or null if no valid candidates are available.</returns>
    string? SelectBestName(Device device);

    /// <summary>
    /// Applies the best name to the device and updates DisplayName.
    /// </summary>
    /// <param name="device">The device to update.</param>
    void ApplyNameScoring(Device device);
}
