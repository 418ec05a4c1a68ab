namespace Perceptron.Services.Lookup;

/// <summary>
/// Result of an update download operation.
/// </summary>
/// <param name="Success">Whether the download completed successfully</param>
/// <param name="Error">Error message if failed</param>
/// <param name="RecordCount">Number of records downloaded</param>
public record UpdateDownloadResult(bool Success, string? Error = null, int RecordCount = 0);

/// <summary>
/// Result of an Apple update download operation.
/// </summary>
/// <param name="Success">Whether the download completed successfully</param>
/// <param name="Error">Error message if failed</param>
/// <param name="RecordCount">Number of records downloaded</param>
public record AppleUpdateDownloadResult(bool Success, string? Error, int RecordCount);

/// <summary>
/// Information about the Apple device database state.
/// </summary>
/// <param name="LastChecked">When the remote version was last checked</param>
/// <param name="LastDownloaded">When the local database was last updated</param>
/// <param name="RecordCount">Number of Apple device records in the database</param>
public record AppleDatabaseInfo(
    DateTime? LastChecked,
    DateTime? LastDownloaded,
    int RecordCount);
