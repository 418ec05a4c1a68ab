namespace Perceptron.Services.Lookup;

/// <summary>
/// Information about the MAC vendor database state.
/// </summary>
/// <param name="LastChecked">When the remote version was last checked</param>
/// <param name="LastDownloaded">When the local database was last updated</param>
/// <param name="RemoteLastModified">When the remote database was last modified</param>
/// <param name="RecordCount">Number of MAC vendor records in the database</param>
public record MacVendorDatabaseInfo(
    DateTime? LastChecked,
    DateTime? LastDownloaded,
    DateTime? RemoteLastModified,
    int RecordCount);
