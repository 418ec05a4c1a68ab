using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Perceptron.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        var version = typeof(AboutDialog).Assembly.GetName().Version!;
        VersionText.Text = $"v{version.Major}.{version.Minor}.{version.Build}";
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
