/*
 * Defines an Avalonia window whose constructor only loads its XAML-declared layout.
 */
using Avalonia.Controls;

namespace Perceptron.Views;
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
