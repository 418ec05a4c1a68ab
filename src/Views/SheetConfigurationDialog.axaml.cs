using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Perceptron.Views;

/// <summary>
/// Dialog for configuring sheet settings (sheet tab, header row, column mappings).
/// </summary>
public partial class SheetConfigurationDialog : Window
{
    /// <summary>
    /// Whether the user confirmed their changes (Save vs Cancel).
    /// </summary>
    public bool Confirmed { get; private set; }

    public SheetConfigurationDialog()
    {
        InitializeComponent();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // Closing by any other means also leaves this false.
        Confirmed = false;
        Close();
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // Set before Close so callers reading it after the dialog closes see Save.
        Confirmed = true;
        Close();
    }
}
