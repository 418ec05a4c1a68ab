using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Perceptron.Views;

public partial class FooterView : UserControl
{
    public FooterView()
    {
        InitializeComponent();
    }
}
