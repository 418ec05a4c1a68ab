using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Perceptron.Services.Data;

/// <summary>
/// Handles database creation and schema initialization for the application's local SQLite database.
/// </summary>
public class DatabaseInitializer
{
    /// <summary>
    /// Full path of the database file; the -wal and -shm names used during deletion are built by
    /// appending suffixes to it.
    /// </summary>
    private readonly string _databasePath;
    /// <summary>
    /// Only a Data Source keyword is set, so connections use the library's default
    /// read-write-create mode, which creates the file when it is absent.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// InitializeAsync creates this folder before any connection opens, because SQLite does not
    /// create missing directories.
    /// </summary>
    private readonly string _perceptronFolder;
    private readonly ILogger<DatabaseInitializer> _logger;

    /// <summary>
    /// Gets the current schema version understood by this build.
    /// Increment this whenever the schema changes.
    /// </summary>
    private const int CurrentSchemaVersion = 7;

    /// <summary>
    /// Initializes a new instance of the <see cref="DatabaseInitializer"/> class.
    /// Sets up the database file path and SQLite connection string.
    /// </summary>
    public DatabaseInitializer(ILogger<DatabaseInitializer> logger)
    {
        _logger = logger;
        // Only the path is resolved here; no directory or file is touched until InitializeAsync
        // runs.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _perceptronFolder = Path.Combine(appData, "Perceptron");
        _databasePath = Path.Combine(_perceptronFolder, "perceptron.db");
        // For an appData of /home/u/.config this gives Data
        // Source=/home/u/.config/Perceptron/perceptron.db.
        _connectionString = $"Data Source={_databasePath}";
    }

    /// <summary>
    /// Gets the SQLite connection string for the application database.
    /// </summary>
    public string ConnectionString => _connectionString;

    /// <summary>
    /// Gets the absolute path to the SQLite database file.
    /// </summary>
    public string DatabasePath => _databasePath;

    /// <summary>
    /// Initializes the SQLite database, creating the Perceptron folder if needed
    /// and all required tables plus indexes if they do not exist.
    /// </summary>
    public async Task InitializeAsync()
    {
        // SQLite, IO and access errors from any step below are rewrapped with the database path;
        // other exception types pass through unchanged.
        try
        {
            // Create Perceptron folder in ApplicationData
            Directory.CreateDirectory(_perceptronFolder);
            _logger.LogDebug("Database folder: {Folder}", _perceptronFolder);

            // Check if database exists and what schema version it has (PRAGMA user_version)
            var dbExists = File.Exists(_databasePath);
            _logger.LogDebug("Database file exists: {Exists}", dbExists);

            // When the file is missing, the version check is skipped; the connection opened below
            // creates the file with user_version 0.
            if (dbExists)
            {
                // True means the stored version is below CurrentSchemaVersion or could not be
                // read; a version of zero or a newer version keeps the file.
                var needsRecreation = await CheckSchemaVersionAsync().ConfigureAwait(false);
                _logger.LogDebug("Schema check - needs recreation: {NeedsRecreation}", needsRecreation);
                if (needsRecreation)
                {
                    // Schema mismatch - delete and recreate database
                    _logger.LogDebug("Clearing SQLite connection pools");
                    // Pooled connections, including the one the version check just used, can keep
                    // the file open, so pools are cleared before deletion to let File.Delete
                    // succeed.
                    SqliteConnection.ClearAllPools();
                    _logger.LogDebug("Deleting database files with retry");
                    // Nothing is migrated across a version bump: every table is rebuilt empty, and
                    // only the default settings rows are seeded again below.
                    await DeleteDatabaseFilesWithRetryAsync().ConfigureAwait(false);
                }
            }

            // Create database and tables
            _logger.LogDebug("Opening database connection");
            // After a deletion, opening this connection creates a fresh empty file.
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // Create tables
            await CreateDevicesTableAsync(connection).ConfigureAwait(false);
            // Tables are created one after another on the same connection, and Devices must exist
            // before CreateIndexesAsync indexes it.
            await CreateScanSessionsTableAsync(connection).ConfigureAwait(false);
            await CreateMacVendorsTableAsync(connection).ConfigureAwait(false);
            await CreateAppleDevicesTableAsync(connection).ConfigureAwait(false);
            await CreateVendorModelsTableAsync(connection).ConfigureAwait(false);
            await CreateSwitchPortMappingsTableAsync(connection).ConfigureAwait(false);
            await CreateSnmpCredentialsTableAsync(connection).ConfigureAwait(false);
            await CreateSnmpSettingsTableAsync(connection).ConfigureAwait(false);
            await CreateOvrCSettingsTableAsync(connection).ConfigureAwait(false);
            await CreateFirewallSettingsTableAsync(connection).ConfigureAwait(false);
            await CreateSheetProfilesTableAsync(connection).ConfigureAwait(false);
            await CreateDeviceProfilesTableAsync(connection).ConfigureAwait(false);
            await CreateDocumentationSettingsTableAsync(connection).ConfigureAwait(false);
            await CreateIndexesAsync(connection).ConfigureAwait(false);
            // The version is stamped last, so a run that fails partway on a new file leaves
            // version 0, and the next run treats the file as usable and completes it through the
            // IF NOT EXISTS statements.
            await SetSchemaVersionAsync(connection).ConfigureAwait(false);
            _logger.LogDebug("Database initialization complete");
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            // This also covers the IOException rethrown when a file still cannot be deleted after
            // five attempts.
            throw new InvalidOperationException($"Failed to initialize database at {_databasePath}", ex);
        }
    }

    /// <summary>
    /// Uses its own connection, disposed on return, whose pooled handle is released by
    /// ClearAllPools before any deletion.
    /// </summary>
    private async Task<bool> CheckSchemaVersionAsync()
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = new SqliteCommand("PRAGMA user_version;", connection);
            var version = Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false));

            // Zero is what SQLite reports for a file that was never stamped, including one left by
            // a run that failed before SetSchemaVersionAsync.
            if (version == 0)
            {
                _logger.LogDebug("New database (version 0), no migration needed");
                return false;
            }

            _logger.LogDebug("Database schema version: {Version}, current: {Current}", version, CurrentSchemaVersion);
            // With CurrentSchemaVersion 7: stored 6 returns true and the file is recreated, stored
            // 7 returns false, and stored 9 also returns false, so the file is kept.
            return version < CurrentSchemaVersion;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read schema version, will recreate database");
            // Any failure here, for example a file that is not a valid database, leads to deletion
            // and a fresh file.
            return true; // If we can't read, assume corruption and recreate
        }
    }

    private async Task DeleteDatabaseFilesWithRetryAsync()
    {
        // The main file is deleted first, then its write-ahead log and shared-memory companions;
        // names that do not exist are skipped.
        var filesToDelete = new[] { _databasePath, _databasePath + "-wal", _databasePath + "-shm" };

        foreach (var file in filesToDelete)
        {
            if (!File.Exists(file))
                continue;

            // Each file gets up to five tries. Only IOException is retried, so an
            // UnauthorizedAccessException propagates at once.
            for (var attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    _logger.LogDebug("Attempting to delete {File} (attempt {Attempt}/{Max})", file, attempt, 5);
                    File.Delete(file);
                    _logger.LogDebug("Successfully deleted {File}", file);
                    break;
                }
                catch (IOException ex) when (attempt < 5)
                {
                    _logger.LogWarning(ex, "Failed to delete {File} on attempt {Attempt}, retrying...", file, attempt);
                    // Waits grow linearly: 200, 400, 600 and 800 ms after failures one to four,
                    // which comes to at most two seconds per file.
                    await Task.Delay(200 * attempt).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    _logger.LogError(ex, "Failed to delete {File} after {Max} attempts", file, 5);
                    // The fifth failure is rethrown, and files already deleted in this loop stay
                    // deleted.
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Reads the current value first, so a file stamped with a higher version is left unchanged
    /// rather than lowered.
    /// </summary>
    private static async Task SetSchemaVersionAsync(SqliteConnection connection)
    {
        await using var checkCmd = new SqliteCommand("PRAGMA user_version;", connection);
        var storedVersion = Convert.ToInt32(await checkCmd.ExecuteScalarAsync().ConfigureAwait(false));
        if (storedVersion > CurrentSchemaVersion)
            return;

        await using var command = new SqliteCommand($"PRAGMA user_version = {CurrentSchemaVersion};", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Rows are unique per MAC and IP pair, so one MAC seen at two addresses gives two rows; Status
    /// defaults to 0.
    /// </summary>
    private static async Task CreateDevicesTableAsync(SqliteConnection connection)
    {
        await using var command = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS Devices (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IpAddress TEXT NOT NULL,
    MacAddress TEXT NOT NULL,
    DeviceName TEXT,
    Vendor TEXT,
    Model TEXT,
    DeviceType TEXT,
    Status INTEGER NOT NULL DEFAULT 0,
    FirstSeen TEXT NOT NULL,
    LastSeen TEXT NOT NULL,
    MdnsName TEXT,
    DnsName TEXT,
    UpnpName TEXT,
    SelectedNameSource TEXT,
    RawDiscoveryData TEXT,
    UNIQUE(MacAddress, IpAddress)
);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// EndTime is nullable and DevicesFound defaults to 0.
    /// </summary>
    private static async Task CreateScanSessionsTableAsync(SqliteConnection connection)
    {
        await using var command = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS ScanSessions (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    InterfaceName TEXT NOT NULL,
    SubnetRange TEXT NOT NULL,
    StartTime TEXT NOT NULL,
    EndTime TEXT,
    DevicesFound INTEGER DEFAULT 0
);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Prefix is unique, so each prefix maps to a single vendor row.
    /// </summary>
    private static async Task CreateMacVendorsTableAsync(SqliteConnection connection)
    {
        await using var command = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS MacVendors (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Prefix TEXT NOT NULL UNIQUE,
    VendorName TEXT NOT NULL,
    LastUpdated TEXT NOT NULL
);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// ModelIdentifier is unique across all rows in this table.
    /// </summary>
    private static async Task CreateAppleDevicesTableAsync(SqliteConnection connection)
    {
        await using var command = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS AppleDevices (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ModelIdentifier TEXT NOT NULL UNIQUE,
    DeviceName TEXT NOT NULL,
    DeviceType TEXT,
    Generation TEXT,
    ReleaseYear INTEGER,
    LastUpdated TEXT NOT NULL
);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The composite key lets one model identifier repeat under different vendors but only once per
    /// vendor.
    /// </summary>
    private static async Task CreateVendorModelsTableAsync(SqliteConnection connection)
    {
        await using var command = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS VendorModels (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Vendor TEXT NOT NULL,
    ModelIdentifier TEXT NOT NULL,
    ModelName TEXT NOT NULL,
    DeviceType TEXT,
    Notes TEXT,
    IsDiscontinued INTEGER,
    LastUpdated TEXT NOT NULL,
    UNIQUE(Vendor, ModelIdentifier)
);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Holds at most one mapping per device MAC per switch address.
    /// </summary>
    private static async Task CreateSwitchPortMappingsTableAsync(SqliteConnection connection)
    {
        await using var command = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS SwitchPortMappings (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DeviceMacAddress TEXT NOT NULL,
    SwitchIpAddress TEXT NOT NULL,
    SwitchName TEXT,
    PortIndex INTEGER NOT NULL,
    PortName TEXT,
    VlanId INTEGER,
    DiscoveredAt TEXT NOT NULL,
    UNIQUE(DeviceMacAddress, SwitchIpAddress)
);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// ProfileName is unique and Version defaults to 1; every credential column is nullable.
    /// </summary>
    private static async Task CreateSnmpCredentialsTableAsync(SqliteConnection connection)
    {
        await using var command = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS SnmpCredentials (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProfileName TEXT NOT NULL UNIQUE,
    Version INTEGER NOT NULL DEFAULT 1,
    CommunityString TEXT,
    Username TEXT,
    AuthProtocol INTEGER,
    AuthPassword TEXT,
    PrivProtocol INTEGER,
    PrivPassword TEXT,
    IsDefault INTEGER DEFAULT 0
);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task CreateSnmpSettingsTableAsync(SqliteConnection connection)
    {
        await using var command = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS SnmpSettings (
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);

        // INSERT OR IGNORE on the Key primary key seeds a default only when that key is absent, so
        // values changed later survive reruns; booleans are stored as the strings 'false' and
        // 'true'.
        await using var defaultsCmd = new SqliteCommand(@"INSERT OR IGNORE INTO SnmpSettings (Key, Value) VALUES
('IsSnmpEnabled', 'false'),
('AutoDiscoverSwitchPorts', 'false');", connection);
        await defaultsCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task CreateOvrCSettingsTableAsync(SqliteConnection connection)
    {
        await using var command = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS OvrCSettings (
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);

        // Same seeding rule; the interval and URL are stored as text and must be parsed by
        // readers.
        await using var defaultsCmd = new SqliteCommand(@"INSERT OR IGNORE INTO OvrCSettings (Key, Value) VALUES
('IsEnabled', 'false'),
('BaseUrl', 'https://api.ovrc.com'),
('SyncOnStartup', 'false'),
('AutoRefreshIntervalMinutes', '5');", connection);
        await defaultsCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task CreateFirewallSettingsTableAsync(SqliteConnection connection)
    {
        // TimeoutSeconds defaults to 30; the boolean flags are integers defaulting to 0.
        await using var command = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS FirewallSettings (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    FirewallType INTEGER NOT NULL,
    BaseUrl TEXT NOT NULL,
    IsEnabled INTEGER NOT NULL DEFAULT 0,
    VerifySsl INTEGER NOT NULL DEFAULT 0,
    TimeoutSeconds INTEGER NOT NULL DEFAULT 30,
    AutoSyncOnScan INTEGER NOT NULL DEFAULT 0,
    LastConnected TEXT,
    LastError TEXT,
    CreatedAt TEXT NOT NULL,
    ModifiedAt TEXT NOT NULL
);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task CreateSheetProfilesTableAsync(SqliteConnection connection)
    {
        // Column positions default to 0, 1 and 2 for name, MAC and IP, and to -1 for the optional
        // columns; HeaderRow defaults to 1 and StartRow to 2.
        await using var command = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS SheetProfiles (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    SubnetCidr TEXT NOT NULL DEFAULT '',
    SheetDisplayName TEXT NOT NULL DEFAULT '',
    SpreadsheetId TEXT NOT NULL,
    TabName TEXT NOT NULL DEFAULT 'Sheet1',
    NameColumn INTEGER NOT NULL DEFAULT 0,
    MacAddressColumn INTEGER NOT NULL DEFAULT 1,
    IpAddressColumn INTEGER NOT NULL DEFAULT 2,
    DeviceTypeColumn INTEGER DEFAULT -1,
    LocationColumn INTEGER DEFAULT -1,
    NotesColumn INTEGER DEFAULT -1,
    LastSeenColumn INTEGER DEFAULT -1,
    VendorColumn INTEGER DEFAULT -1,
    ModelColumn INTEGER DEFAULT -1,
    HeaderRow INTEGER NOT NULL DEFAULT 1,
    StartRow INTEGER NOT NULL DEFAULT 2,
    SkipBlankRows INTEGER NOT NULL DEFAULT 1,
    IsEnabled INTEGER NOT NULL DEFAULT 1,
    IsDefaultTemplate INTEGER NOT NULL DEFAULT 0,
    LastSynced TEXT,
    CreatedAt TEXT NOT NULL,
    ModifiedAt TEXT NOT NULL
);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);

        // Migrations for existing databases: add columns that may be missing
        await MigrateSheetProfilesSubnetColumnsAsync(connection).ConfigureAwait(false);
        // Migrations run after the CREATE; on a freshly created table the probes succeed and
        // nothing is altered.
        await MigrateSheetProfilesHeaderRowColumnsAsync(connection).ConfigureAwait(false);

        // The index is created after the migrations because SubnetCidr may not exist on an older
        // table until the migration adds it.
        await using var indexCmd = new SqliteCommand(@"CREATE INDEX IF NOT EXISTS IX_SheetProfiles_SubnetCidr
ON SheetProfiles(SubnetCidr);", connection);
        await indexCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task MigrateSheetProfilesSubnetColumnsAsync(SqliteConnection connection)
    {
        try
        {
            // The probe fails with SqliteException when the column does not exist, which selects
            // the catch branch. The check covers only SubnetCidr, and both columns are added when
            // it is missing.
            await using var checkCmd = new SqliteCommand("SELECT SubnetCidr FROM SheetProfiles LIMIT 1", connection);
            await checkCmd.ExecuteScalarAsync().ConfigureAwait(false);
        }
        catch (SqliteException)
        {
            // SQLite requires a default when adding a NOT NULL column, so existing rows get an
            // empty string here.
            await using var alter = new SqliteCommand("ALTER TABLE SheetProfiles ADD COLUMN SubnetCidr TEXT NOT NULL DEFAULT ''", connection);
            await alter.ExecuteNonQueryAsync().ConfigureAwait(false);

            await using var alter2 = new SqliteCommand("ALTER TABLE SheetProfiles ADD COLUMN SheetDisplayName TEXT NOT NULL DEFAULT ''", connection);
            await alter2.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
    }

    private static async Task MigrateSheetProfilesHeaderRowColumnsAsync(SqliteConnection connection)
    {
        try
        {
            // Same probe pattern, keyed on HeaderRow alone.
            await using var checkCmd = new SqliteCommand("SELECT HeaderRow FROM SheetProfiles LIMIT 1", connection);
            await checkCmd.ExecuteScalarAsync().ConfigureAwait(false);
        }
        catch (SqliteException)
        {
            // Existing rows get HeaderRow 1 and, on the next statement, IsDefaultTemplate 0.
            await using var alter = new SqliteCommand("ALTER TABLE SheetProfiles ADD COLUMN HeaderRow INTEGER NOT NULL DEFAULT 1", connection);
            await alter.ExecuteNonQueryAsync().ConfigureAwait(false);

            await using var alter2 = new SqliteCommand("ALTER TABLE SheetProfiles ADD COLUMN IsDefaultTemplate INTEGER NOT NULL DEFAULT 0", connection);
            await alter2.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
    }

    private static async Task CreateDeviceProfilesTableAsync(SqliteConnection connection)
    {
        // Name is unique and Priority defaults to 100; DescriptionTemplate defaults to the literal
        // text {Name}.
        await using var command = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS DeviceProfiles (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL UNIQUE,
    Description TEXT,
    Priority INTEGER NOT NULL DEFAULT 100,
    RulesJson TEXT,
    IpRangeStart TEXT NOT NULL DEFAULT '',
    IpRangeEnd TEXT NOT NULL DEFAULT '',
    IpRangeStartOctet INTEGER NOT NULL DEFAULT 0,
    IpRangeEndOctet INTEGER NOT NULL DEFAULT 0,
    DescriptionTemplate TEXT DEFAULT '{Name}',
    DefaultLeaseTime INTEGER DEFAULT 0,
    Color TEXT,
    Icon TEXT,
    IsEnabled INTEGER NOT NULL DEFAULT 1,
    IsBuiltIn INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    ModifiedAt TEXT NOT NULL
);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);

        // Migration: add IP range octet columns to existing databases
        await MigrateDeviceProfilesOctetColumnsAsync(connection).ConfigureAwait(false);

        // The index orders by Priority descending, then IsEnabled, and is built after the
        // migration.
        await using var indexCmd = new SqliteCommand(@"CREATE INDEX IF NOT EXISTS IX_DeviceProfiles_Priority
ON DeviceProfiles(Priority DESC, IsEnabled);", connection);
        await indexCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task MigrateDeviceProfilesOctetColumnsAsync(SqliteConnection connection)
    {
        try
        {
            // Probes only IpRangeStartOctet; both octet columns are added when it is missing, with
            // existing rows getting 0.
            await using var checkCmd = new SqliteCommand("SELECT IpRangeStartOctet FROM DeviceProfiles LIMIT 1", connection);
            await checkCmd.ExecuteScalarAsync().ConfigureAwait(false);
        }
        catch (SqliteException)
        {
            await using var alter = new SqliteCommand("ALTER TABLE DeviceProfiles ADD COLUMN IpRangeStartOctet INTEGER NOT NULL DEFAULT 0", connection);
            await alter.ExecuteNonQueryAsync().ConfigureAwait(false);

            await using var alter2 = new SqliteCommand("ALTER TABLE DeviceProfiles ADD COLUMN IpRangeEndOctet INTEGER NOT NULL DEFAULT 0", connection);
            await alter2.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
    }

    private static async Task CreateDocumentationSettingsTableAsync(SqliteConnection connection)
    {
        await using var command = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS DocumentationSettings (
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);

        // Seeds a single IsEnabled row with 'false' only when the key is absent.
        await using var defaultsCmd = new SqliteCommand(@"INSERT OR IGNORE INTO DocumentationSettings (Key, Value) VALUES
('IsEnabled', 'false');", connection);
        await defaultsCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task CreateIndexesAsync(SqliteConnection connection)
    {
        // MAC lookups are already served by the automatic index behind UNIQUE(MacAddress,
        // IpAddress), which leads on MacAddress; this adds one for IP-only lookups.
        await using var command = new SqliteCommand(@"CREATE INDEX IF NOT EXISTS IX_Devices_IpAddress ON Devices(IpAddress);", connection);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }
}
