/*
 * Avalonia user control whose constructor loads its layout from the paired XAML markup.
 */
using Avalonia.Controls;

namespace Perceptron.Views.Controls;

public partial class SiteSheetConfigPanel : UserControl
{
    public SiteSheetConfigPanel()
    {
        this.InitializeComponent();
    }
}
