namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for validating if HTTP/HTTPS URLs serve real web pages or are just network infrastructure.
/// Uses GSA-style keyword heuristics plus HTML parsing to show only meaningful web interfaces.
/// </summary>
public interface IUrlValidationService
{
    /// <summary>
    /// Checks if a URL serves a real web page or is network infrastructure/default page.
    /// </summary>
    /// <param name="url">URL to validate (e.g., "http://10.1.17.1").</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if URL serves meaningful web page, false if it's infrastructure/default.</returns>
    Task<bool> IsValidWebPageAsync(string url, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates multiple URLs in parallel and returns set of valid URLs.
    /// More efficient than calling <see cref="IsValidWebPageAsync"/> repeatedly.
    /// </summary>
    /// <param name="urls">URLs to validate.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Set of URLs that serve real web pages (not infrastructure).</returns>
    Task<HashSet<string>> ValidateUrlsAsync(IEnumerable<string> urls, CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears cached validation results for a specific IP address.
    /// Use when device configuration may have changed.
    /// </summary>
    /// <param name="ipAddress">IP address to clear cache for.</param>
    void ClearCacheForIp(string ipAddress);
}
