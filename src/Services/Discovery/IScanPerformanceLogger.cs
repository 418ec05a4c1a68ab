namespace Perceptron.Services.Discovery;

/// <summary>
/// Service for logging detailed performance metrics during network scans.
/// </summary>
public interface IScanPerformanceLogger
{
    /// <summary>
    /// Starts timing an operation.
    /// </summary>
    /// <param name="operationName">Name of the operation.</param>
    /// <param name="context">Additional context (e.g., device IP).</param>
    /// <returns>Disposable handle to stop timing.</returns>
    IDisposable TimeOperation(string operationName, string? context = null);

    /// <summary>
    /// Logs a summary of scan completion with performance metrics.
    /// </summary>
    void LogScanSummary();

    /// <summary>
    /// Resets metrics for a new scan.
    /// </summary>
    void Reset();

    /// <summary>
    /// Logs an event with optional details.
    /// </summary>
    /// <param name="eventName">Name of the event.</param>
    /// <param name="details">Optional event details.</param>
    void LogEvent(string eventName, string? details = null);
}
