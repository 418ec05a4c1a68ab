/*
 * Stores credentials in the macOS Keychain as generic passwords by running /usr/bin/security as a
 * child process, with account "Perceptron" and the caller's key as the service name. Reads,
 * existence checks and deletes pass their arguments as a list to RunSecurityCommandAsync. SetAsync
 * first deletes any existing item, then adds the new one through the tool's interactive mode by
 * writing a command line to its standard input. Read and delete failures are logged and swallowed,
 * while store failures are thrown.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Perceptron.Services.Credentials;

/// <summary>
/// macOS credential storage using the Security framework (Keychain).
/// </summary>
[SupportedOSPlatform("macos")]
public class MacOsCredentialStore : ICredentialStore
{
    private readonly ILogger<MacOsCredentialStore> _logger;
    private const string ServiceName = "Perceptron";

    public MacOsCredentialStore(ILogger<MacOsCredentialStore> logger)
    {
        _logger = logger;
    }

    public async Task<string?> GetAsync(string key)
    {
        try
        {
            var (exitCode, output, error) = await RunSecurityCommandAsync(
                "find-generic-password",
                "-a", ServiceName, "-s", key, "-w").ConfigureAwait(false);

            // -w makes the tool print only the password; a nonzero exit, as for a missing item, or
            // empty output yields null, and Trim drops the trailing newline.
            if (exitCode == 0 && !string.IsNullOrEmpty(output))
            {
                return output.Trim();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read credential {Key}", key);
        }

        return null;
    }

    public async Task SetAsync(string key, string value)
    {
        // The value goes after -X as hex of its UTF-8 bytes, so only hex digits appear on that
        // command line, while account and key are single-quoted by QuoteArgument because
        // interactive mode parses the line itself; -U lets the add update an item that already
        // exists.
        try
        {
            // First, try to delete any existing entry
            await RunSecurityCommandAsync(
                "delete-generic-password",
                "-a", ServiceName, "-s", key).ConfigureAwait(false);

            // Add the new entry
            var (exitCode, _, error) = await RunSecurityInteractiveAsync(
                $"add-generic-password -a {QuoteArgument(ServiceName)} -s {QuoteArgument(key)} -X {Convert.ToHexString(Encoding.UTF8.GetBytes(value))} -U").ConfigureAwait(false);

            // Only the add's exit code counts; the delete's is discarded, so a missing old item
            // does not block storing, and the exception thrown here passes the filter below and
            // reaches the caller without a second log entry.
            if (exitCode != 0)
            {
                _logger.LogError("Failed to store credential {Key}: {Error}", key, error);
                throw new InvalidOperationException($"Failed to store credential: {error}");
            }
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            _logger.LogError(ex, "Failed to store credential {Key}", key);
            throw;
        }
    }

    public async Task DeleteAsync(string key)
    {
        try
        {
            var (exitCode, _, error) = await RunSecurityCommandAsync(
                "delete-generic-password",
                "-a", ServiceName, "-s", key).ConfigureAwait(false);

            // Exit code 44 means item not found, which is fine for delete
            if (exitCode != 0 && exitCode != 44)
            {
                _logger.LogWarning("Failed to delete credential {Key}: {Error}", key, error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete credential {Key}", key);
        }
    }

    public async Task<bool> ExistsAsync(string key)
    {
        try
        {
            var (exitCode, _, _) = await RunSecurityCommandAsync(
                "find-generic-password",
                "-a", ServiceName, "-s", key).ConfigureAwait(false);

            // Without -w the tool prints item attributes rather than the secret; only the exit
            // code is used, and any exception counts as absent.
            return exitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs one command line through the security tool's interactive mode, passed on stdin.
    /// </summary>
    private static async Task<(int ExitCode, string Output, string Error)> RunSecurityInteractiveAsync(
        string commandLine)
    {
        var processInfo = new ProcessStartInfo
        {
            FileName = "/usr/bin/security",
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        processInfo.ArgumentList.Add("-i");

        using var process = new Process { StartInfo = processInfo };
        process.Start();

        // Closing standard input after the single line ends the interactive session, so the tool
        // exits once the command has run.
        await process.StandardInput.WriteLineAsync(commandLine).ConfigureAwait(false);
        process.StandardInput.Close();

        // Both reads start before either is awaited, so stdout and stderr drain together.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        var output = await outputTask.ConfigureAwait(false);
        var error = await errorTask.ConfigureAwait(false);

        await process.WaitForExitAsync().ConfigureAwait(false);

        return (process.ExitCode, output, error);
    }

    private static string QuoteArgument(string value)
    {
        // Wraps the value in single quotes and turns each embedded quote into '"'"' (close,
        // double-quoted quote, reopen); for example it's becomes 'it'"'"'s'.
        return "'" + value.Replace("'", "'\"'\"'") + "'";
    }

    /// <summary>
    /// Runs the macOS security command-line tool.
    /// </summary>
    private async Task<(int ExitCode, string Output, string Error)> RunSecurityCommandAsync(
        string command, params string[] arguments)
    {
        var processInfo = new ProcessStartInfo
        {
            FileName = "/usr/bin/security",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        // Each argument is a separate ArgumentList entry, so keys with spaces or quotes reach the
        // tool unchanged without any quoting.
        processInfo.ArgumentList.Add(command);
        foreach (var argument in arguments)
        {
            processInfo.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = processInfo };
        process.Start();

        var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
        var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);

        await process.WaitForExitAsync().ConfigureAwait(false);

        return (process.ExitCode, output, error);
    }
}
