using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Perceptron.Helpers;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Asks each candidate URL for its page once, so the inspector lists only real web interfaces: errors,
/// answers that are no HTML page and web servers' default pages are left out. Results are cached per URL.
/// </summary>
public partial class UrlValidationService : IUrlValidationService
{
    // Titles (or, without one, text) of placeholder and error pages.
    private static readonly string[] DefaultPageMarkers =
    [
        "It works", "Welcome to nginx", "Default Page", "IIS Windows Server", "Test Page", "Not Found", "Bad Request",
        "Service Unavailable", "Error response",
    ];

    // Devices serve HTTPS with self-signed certificates.
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
    }) { Timeout = TimeSpan.FromSeconds(3) };

    private readonly BoundedTtlCache<string, bool> _cache = new(name: nameof(UrlValidationService));
    private readonly ILogger<UrlValidationService> _logger;

    [GeneratedRegex(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TitleRegex();

    public UrlValidationService(ILogger<UrlValidationService> logger)
    {
        _logger = logger;
    }

    public async Task<bool> IsValidWebPageAsync(string url, CancellationToken cancellationToken = default)
    {
        if (_cache.TryGetValue(url, out var cached))
            return cached;

        bool valid;
        try
        {
            using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var title = TitleRegex().Match(body);
            var text = title.Success ? title.Groups[1].Value : body;
            // A login prompt is a real interface too.
            valid = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                || (response.IsSuccessStatusCode && body.Contains('<')
                    && !DefaultPageMarkers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "No page at {Url}", url);
            valid = false;
        }

        _cache.Set(url, valid);
        return valid;
    }

    public async Task<HashSet<string>> ValidateUrlsAsync(IEnumerable<string> urls, CancellationToken cancellationToken = default)
    {
        var distinct = urls.Distinct().ToList();
        var results = await Task.WhenAll(distinct.Select(url => IsValidWebPageAsync(url, cancellationToken))).ConfigureAwait(false);
        return distinct.Where((_, i) => results[i]).ToHashSet();
    }

    public void ClearCacheForIp(string ipAddress) =>
        _cache.RemoveWhere(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host == ipAddress);
}
