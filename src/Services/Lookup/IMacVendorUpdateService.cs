using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Perceptron.Services.Lookup
{
    /// <summary>
    /// Result of checking for MAC vendor database updates
    /// </summary>
    public enum UpdateCheckResult
    {
        /// <summary>
        /// Returned when a non-forced check is skipped under rate limiting; the update state is
        /// unknown. Pass forceCheck to check anyway.
        /// </summary>
        AlreadyCheckedToday,
        UpToDate,
        /// <summary>
        /// A newer MAC vendor database exists; DownloadUpdateAsync saves it where MacVendorService
        /// loads it from, and the caller then reloads that service.
        /// </summary>
        UpdateAvailable,
        /// <summary>
        /// The check did not complete, so whether an update exists is unknown.
        /// </summary>
        CheckFailed
    }

    /// <summary>
    /// Service interface for checking and downloading MAC vendor database updates from GitHub
    /// </summary>
    public interface IMacVendorUpdateService
    {
        /// <summary>
        /// Gets metadata about the current MAC vendor database
        /// </summary>
        Task<MacVendorDatabaseInfo> GetDatabaseInfoAsync();

        /// <summary>
        /// Checks for MAC vendor database updates with optional force check
        /// </summary>
        /// <param name="forceCheck">If true, bypass rate limiting and check immediately</param>
        /// <returns>Detailed result indicating check status and outcome</returns>
        Task<UpdateCheckResult> CheckForUpdatesAsync(bool forceCheck = false);

        /// <summary>
        /// Download the update to the file MacVendorService loads (the caller reloads it)
        /// </summary>
        /// <param name="cancellationToken">Optional cancellation token</param>
        Task<UpdateDownloadResult> DownloadUpdateAsync(CancellationToken cancellationToken = default);
    }
}
