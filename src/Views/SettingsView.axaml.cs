using Avalonia.Controls;

namespace Perceptron.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
