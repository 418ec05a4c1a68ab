/*
 * Avalonia window that shows which version is ready to install and closes itself when OnOkClick
 * runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Perceptron.Views;

public partial class UpdateReadyDialog : Window
{
    public UpdateReadyDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Call only after construction, because InitializeComponent creates VersionText.
    /// </summary>
    public void SetVersion(string version)
    {
        VersionText.Text = $"Version {version} is ready to install.";
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
