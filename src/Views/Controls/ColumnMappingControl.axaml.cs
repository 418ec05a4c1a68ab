/*
 * Builds the control by loading its XAML layout when constructed.
 */
using Avalonia.Controls;

namespace Perceptron.Views.Controls
{
    public partial class ColumnMappingControl : UserControl
    {
        public ColumnMappingControl()
        {
            // Passing true loads the markup, then assigns the Root field.
            InitializeComponent(true);
        }
    }
}
