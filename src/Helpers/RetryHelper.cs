using Microsoft.Extensions.Logging;

namespace Perceptron.Helpers;

/// <summary>
/// Provides helper methods for retry operations.
/// </summary>
public static class RetryHelper
{
    /// <summary>
    /// Executes an async operation with retry logic and proper cancellation support.
    /// </summary>
    /// <typeparam name="T">The return type of the operation.</typeparam>
    /// <param name="action">The async operation to execute.</param>
    /// <param name="retryCount">Number of retry attempts.</param>
    /// <param name="delayMs">Delay in milliseconds between retries.</param>
    /// <param name="logger">Optional logger for retry attempts.</param>
    /// <param name="cancellationToken">Cancellation token to stop retries.</param>
    /// <returns>The result of the operation or null if all retries failed.</returns>
    public static async Task<T?> ExecuteWithRetryAsync<T>(
        Func<CancellationToken, Task<T>> action,
        int retryCount,
        int delayMs,
        ILogger? logger,
        CancellationToken cancellationToken) where T : class
    {
        int attempt = 0;

        // retryCount + 1 attempts in total: 1 initial plus retryCount retries, so 3 means up to 4
        // calls.
        while (attempt <= retryCount)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                return await action(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is never retried or swallowed; it reaches the caller.
                throw;
            }
            catch (Exception ex)
            {
                if (attempt == retryCount)
                {
                    logger?.LogDebug(ex, "All {TotalAttempts} attempts failed (1 initial + {Retries} retries)",
                        attempt + 1, retryCount);
                    // A final failure returns null, which looks the same as an action that itself
                    // returned null.
                    return null;
                }

                logger?.LogDebug(
                    "Attempt {Attempt} failed, retrying in {Delay}ms: {Message}",
                    attempt + 1, delayMs, ex.Message);

                try
                {
                    // No delay follows the last attempt, so 4 calls with delayMs 500 wait at most
                    // 1500 ms in total.
                    await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
            }

            attempt++;
        }

        // Reached only when retryCount is negative, as the loop body never runs.
        return null;
    }

    /// <summary>
    /// Executes an async operation with retry logic and default value on all failures.
    /// </summary>
    /// <typeparam name="T">The return type of the operation.</typeparam>
    /// <param name="action">The async operation to execute.</param>
    /// <param name="retryCount">Number of retry attempts.</param>
    /// <param name="delayMs">Delay in milliseconds between retries.</param>
    /// <param name="defaultValue">Value to return if all retries fail.</param>
    /// <param name="logger">Optional logger for retry attempts.</param>
    /// <param name="cancellationToken">Cancellation token to stop retries.</param>
    /// <returns>The result of the operation or the default value if all retries failed.</returns>
    public static async Task<T> ExecuteWithRetryAsync<T>(
        Func<CancellationToken, Task<T>> action,
        int retryCount,
        int delayMs,
        T defaultValue,
        ILogger? logger,
        CancellationToken cancellationToken) where T : struct
    {
        // Struct overload: a caller-supplied default replaces null because value types cannot use
        // the null result of the class overload.
        int attempt = 0;

        while (attempt <= retryCount)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                return await action(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (attempt == retryCount)
                {
                    logger?.LogDebug(ex, "All {TotalAttempts} attempts failed (1 initial + {Retries} retries)",
                        attempt + 1, retryCount);
                    // The default is returned as a normal value, so callers must compare against
                    // it to detect total failure.
                    return defaultValue;
                }

                logger?.LogDebug(
                    "Attempt {Attempt} failed, retrying in {Delay}ms: {Message}",
                    attempt + 1, delayMs, ex.Message);

                try
                {
                    await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
            }

            attempt++;
        }

        return defaultValue;
    }
}
