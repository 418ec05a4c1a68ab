/*
 * Immutable snapshot of download progress: percentage, byte counts and a status message.
 */
namespace Perceptron.Models;

public record DownloadProgress(
    int PercentComplete,
    long BytesDownloaded,
    long TotalBytes,
    string Status
);
