namespace Perceptron.Services.Lookup
{
    /// <summary>
    /// Result of checking for Apple device database updates (detailed version)
    /// </summary>
    public enum AppleUpdateCheckResult
    {
        /// <summary>
        /// Returned when a non-forced check is made again on the same day, so no check is
        /// performed; the update state is not known from this result. Callers wanting a real answer
        /// pass forceCheck to bypass the daily limit.
        /// </summary>
        AlreadyCheckedToday,
        /// <summary>
        /// The check ran and found the installed Apple device database is the newest available.
        /// </summary>
        UpToDate,
        /// <summary>
        /// A newer database exists, but nothing has been fetched or imported yet;
        /// UpdateDatabaseAsync and DownloadUpdateAsync import it.
        /// </summary>
        UpdateAvailable,
        /// <summary>
        /// The check could not complete. This says nothing about whether an update exists, so
        /// callers should not treat it as up to date.
        /// </summary>
        CheckFailed
    }

    /// <summary>
    /// Service interface for checking and downloading Apple device database updates from GitHub
    /// </summary>
    public interface IAppleDbUpdateService
    {
        /// <summary>
        /// Checks if a newer version of the Apple device database is available on GitHub
        /// </summary>
        /// <returns>True if a newer Apple device database version is available</returns>
        Task<bool> ShouldUpdateAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Downloads and imports the latest Apple device database from GitHub
        /// </summary>
        /// <param name="progress">Optional progress reporter for UI updates</param>
        /// <param name="cancellationToken">Cancellation token to abort the download</param>
        /// <returns>True if the update was successful</returns>
        Task<bool> UpdateDatabaseAsync(IProgress<string> progress = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Initializes the Apple device database if needed
        /// </summary>
        /// <param name="progress">Optional progress reporter for UI updates</param>
        /// <param name="cancellationToken">Cancellation token to abort the download</param>
        Task InitializeIfNeededAsync(IProgress<string> progress = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets metadata about the current Apple device database
        /// </summary>
        /// <param name="cancellationToken">Optional cancellation token</param>
        Task<AppleDatabaseInfo> GetDatabaseInfoAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Check for updates with daily rate limiting and detailed result
        /// This method checks only once per day to avoid hitting GitHub API rate limits
        /// </summary>
        /// <param name="forceCheck">If true, bypass daily rate limit and force a check (manual check)</param>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns>Detailed result indicating check status and outcome</returns>
        Task<AppleUpdateCheckResult> CheckForUpdatesAsync(bool forceCheck = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Download and import the update, reporting the number of records
        /// </summary>
        /// <param name="cancellationToken">Optional cancellation token</param>
        Task<AppleUpdateDownloadResult> DownloadUpdateAsync(CancellationToken cancellationToken = default);
    }
}
