using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Perceptron.Views;

public partial class ToolbarView : UserControl
{
    public ToolbarView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The About entry of the application menu, which Linux does not show.
    /// </summary>
    private void OnAboutClick(object? sender, RoutedEventArgs e) => ((App)Application.Current!).OnAboutClick(this, e);
}
