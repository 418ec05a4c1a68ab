using System.Text.Json;
using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Reads the mDNS TXT records kept in Device.Properties for a friendly name and a model.
/// </summary>
public static class TxtRecordParser
{
    private static readonly string[] NameKeys = ["fn", "displayName", "n"];
    private static readonly string[] ModelKeys = ["md", "model", "am"];

    /// <summary>
    /// A friendly TXT name (e.g. a Chromecast's "fn") becomes the mDNS name; a TXT model fills an empty Model.
    /// </summary>
    public static void ApplyToDevice(Device device)
    {
        if (string.IsNullOrWhiteSpace(device.Properties))
            return;

        Dictionary<string, string>? txt;
        try
        {
            txt = JsonSerializer.Deserialize(device.Properties, PerceptronJsonContext.Default.DictionaryStringString);
        }
        catch (JsonException)
        {
            return;
        }
        if (txt == null)
            return;

        var name = FirstValue(txt, NameKeys);
        if (name != null)
            device.MdnsName = name;

        var model = FirstValue(txt, ModelKeys);
        if (model != null && string.IsNullOrEmpty(device.Model))
            device.Model = model;
    }

    // TXT keys are case-insensitive.
    private static string? FirstValue(Dictionary<string, string> txt, string[] keys) =>
        keys.SelectMany(key => txt.Where(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
            .Select(kv => kv.Value.Trim())
            .FirstOrDefault(value => value.Length > 0);
}
