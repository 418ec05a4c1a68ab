using Perceptron.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Perceptron.Services.Search;

/// <summary>
/// Implementation of device search service with multi-field and fuzzy matching
/// </summary>
public class DeviceSearchService : IDeviceSearchService
{
    private static readonly Dictionary<string, double> FieldWeights = new()
    {
        ["DeviceName"] = 1.5,
        ["IpAddress"] = 1.2,
        ["Vendor"] = 1.0,
        ["DnsName"] = 1.0,
        ["Model"] = 1.0,
        ["MacAddress"] = 0.8
    };

    // Scoring constants for search relevance
    private const int ExactMatchScore = 100;
    private const int StartsWithScore = 80;
    private const int ContainsScore = 60;
    private const int AllTokensScore = 40;
    private const int PartialTokensScore = 20;

    public IEnumerable<(Device Device, int Score)> Search(IEnumerable<Device> devices, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return devices.Select(d => (d, 0)); // Return all devices with zero score

        // The query is trimmed and lower-cased once, and fields are lower-cased in ScoreField, so
        // every comparison is case-insensitive with ordinal matching.
        var queryLower = query.Trim().ToLowerInvariant();
        var tokens = queryLower.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        var results = new List<(Device Device, int Score)>();

        foreach (var device in devices)
        {
            var score = CalculateDeviceScore(device, queryLower, tokens);
            if (score > 0)
            {
                results.Add((device, score));
            }
        }

        // Only devices with a positive score are returned, highest first, while a blank query
        // returns every device with score 0 in input order.
        return results.OrderByDescending(r => r.Score);
    }

    public IEnumerable<Device> Filter(IEnumerable<Device> devices, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return devices;

        var queryLower = query.Trim().ToLowerInvariant();
        var tokens = queryLower.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Filter by any match (score > 0)
        return devices.Where(device => CalculateDeviceScore(device, queryLower, tokens) > 0);
    }

    /// <summary>
    /// Calculate weighted score for a device based on field matches
    /// </summary>
    private int CalculateDeviceScore(Device device, string query, string[] tokens)
    {
        // Each field's raw score is scaled by its weight and summed across fields. For example, an
        // exact DeviceName hit gives 100 × 1.5 = 150, and the same text as a DnsName prefix adds
        // 80 × 1.0.
        var totalScore = 0.0;

        // Score each field with appropriate weight
        totalScore += ScoreField(device.DeviceName, query, tokens) * FieldWeights["DeviceName"];
        totalScore += ScoreField(device.IpAddress, query, tokens) * FieldWeights["IpAddress"];
        totalScore += ScoreField(device.Vendor, query, tokens) * FieldWeights["Vendor"];
        totalScore += ScoreField(device.DnsName, query, tokens) * FieldWeights["DnsName"];
        totalScore += ScoreField(device.Model, query, tokens) * FieldWeights["Model"];
        totalScore += ScoreField(device.MacAddress, query, tokens) * FieldWeights["MacAddress"];

        // Also check mDNS name (part of DeviceName weight)
        totalScore += ScoreField(device.MdnsName, query, tokens) * FieldWeights["DeviceName"];

        // The weighted sum is truncated toward zero, so a fractional total such as 4.8 becomes 4.
        return (int)totalScore;
    }

    /// <summary>
    /// Score a single field value against the search query
    /// </summary>
    private static int ScoreField(string? fieldValue, string query, string[] tokens)
    {
        if (string.IsNullOrEmpty(fieldValue))
            return 0;

        var valueLower = fieldValue.ToLowerInvariant();

        // Exact match gets highest score
        if (valueLower == query)
            return ExactMatchScore;

        // Field starts with query gets high score
        if (valueLower.StartsWith(query, StringComparison.Ordinal))
            return StartsWithScore;

        // Field contains query gets medium score
        if (valueLower.Contains(query, StringComparison.Ordinal))
            return ContainsScore;

        // Check all tokens match (any order)
        if (tokens.Length > 1)
        {
            var matchingTokens = tokens.Count(token => valueLower.Contains(token, StringComparison.Ordinal));
            if (matchingTokens == tokens.Length)
                return AllTokensScore;

            // Partial token matching
            if (matchingTokens > 0)
                return PartialTokensScore * matchingTokens / tokens.Length;
        }
        else if (tokens.Length == 1)
        {
            // Single token prefix matching
            var words = valueLower.Split(new[] { ' ', '-', '_', '.', ':' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var word in words)
            {
                // Words are checked in order, and the first word that contains the token decides
                // the score, even if a later word starts with it.
                if (word.StartsWith(tokens[0], StringComparison.Ordinal))
                    return AllTokensScore;
                if (word.Contains(tokens[0], StringComparison.Ordinal))
                    return 30;
            }
        }

        return 0;
    }
}
