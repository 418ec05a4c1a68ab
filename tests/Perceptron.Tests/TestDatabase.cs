using Microsoft.Extensions.Logging.Abstractions;
using Perceptron.Services.Data;

namespace Perceptron.Tests;

/// <summary>
/// The program's database, created by DatabaseInitializer in a temporary config folder shared by this test run
/// (the folder is pointed at through XDG_CONFIG_HOME, which is where the program looks on Linux).
/// </summary>
public static class TestDatabase
{
    private static readonly Lazy<Task<DatabaseInitializer>> Initialized = new(async () =>
    {
        var home = Path.Combine(Path.GetTempPath(), $"perceptron-tests-{Environment.ProcessId}");
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        var db = new DatabaseInitializer(NullLogger<DatabaseInitializer>.Instance);
        await db.InitializeAsync();
        return db;
    });

    public static Task<DatabaseInitializer> GetAsync() => Initialized.Value;
}
