using Avalonia.Controls.ApplicationLifetimes;

namespace Perceptron.Helpers;

/// <summary>
/// Provides helper methods for clipboard operations in Avalonia applications.
/// </summary>
public static class ClipboardHelper
{
    /// <summary>
    /// Sets the user input text to the system clipboard.
    /// </summary>
    /// <param name="text">The text to copy to the clipboard.</param>
    /// <param name="cancellationToken">Cancellation token to stop the operation.</param>
    public static async Task<bool> SetTextAsync(string text, CancellationToken cancellationToken = default)
    {
        try
        {
            // A token already cancelled on entry makes the method return false without touching
            // the clipboard.
            cancellationToken.ThrowIfCancellationRequested();

            var clipboard = GetClipboard();
            if (clipboard != null)
            {
                // ConfigureAwait(false) means nothing after this line may touch UI objects, since
                // it can resume off the UI thread.
                await clipboard.SetTextAsync(text).ConfigureAwait(false);
                return true;
            }
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static Avalonia.Input.Platform.IClipboard? GetClipboard()
    {
        // Only the classic desktop lifetime with a main window is handled; any other lifetime
        // yields no clipboard and a false result.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow?.Clipboard;
        }
        return null;
    }
}
