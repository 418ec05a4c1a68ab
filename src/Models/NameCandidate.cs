/*
 * An immutable naming option with its source, score and selection flag.
 */
namespace Perceptron.Models;

public record NameCandidate
{
    public string Source { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int Score { get; init; }
    public bool IsSelected { get; init; }
}
