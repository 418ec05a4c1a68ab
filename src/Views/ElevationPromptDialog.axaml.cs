/*
 * Avalonia dialog that records which of its two buttons the user pressed, plus a checkbox state,
 * then closes itself; callers read the three properties once the window has closed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace Perceptron.Views;

public partial class ElevationPromptDialog : Window
{
    /// <summary>
    /// All three stay false if the window is closed without pressing either button.
    /// </summary>
    public bool RestartAsAdmin { get; private set; }
    public bool ContinueLimited { get; private set; }
    public bool DontAskAgain { get; private set; }

    public ElevationPromptDialog()
    {
        InitializeComponent();
    }

    private void OnContinueLimitedClick(object? sender, RoutedEventArgs e)
    {
        RestartAsAdmin = false;
        ContinueLimited = true;
        // An indeterminate (null) checkbox counts as unchecked.
        DontAskAgain = DontAskAgainCheckbox.IsChecked ?? false;
        Close();
    }

    private void OnRestartAsAdminClick(object? sender, RoutedEventArgs e)
    {
        RestartAsAdmin = true;
        ContinueLimited = false;
        DontAskAgain = DontAskAgainCheckbox.IsChecked ?? false;
        Close();
    }
}
