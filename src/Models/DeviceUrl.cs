/*
 * Immutable value record pairing a URL string with its display label.
 */
namespace Perceptron.Models
{
    public record DeviceUrl(string Url, string Label);
}
