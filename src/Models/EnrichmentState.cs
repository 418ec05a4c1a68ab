namespace Perceptron.Models;

/// <summary>
/// State of post-discovery enrichment (mDNS, UPnP services, websites).
/// </summary>
public enum EnrichmentState
{
    /// <summary>
    /// Enrichment has not started for current devices.
    /// </summary>
    Idle,

    /// <summary>
    /// Enrichment is running in the background.
    /// </summary>
    Running,

    /// <summary>
    /// Enrichment has completed for current devices.
    /// </summary>
    Complete
}
