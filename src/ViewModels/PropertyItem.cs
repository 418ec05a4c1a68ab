/*
 * Pairs a string key with a string value as one immutable item.
 */
namespace Perceptron.ViewModels
{
    /// <summary>
    /// Two items are equal when both Key and Value match.
    /// </summary>
    public record PropertyItem(string Key, string Value);
}
