using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Perceptron.Converters;
using Perceptron.Views.Controls;
namespace Perceptron.Views.Controls
{
    public partial class ColumnMappingControl : UserControl
    {
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.11.0")]
        internal Avalonia.Controls.UserControl Root;
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.11.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
            var NameScope = this.FindNameScope();
            Root = NameScope?.Find<Avalonia.Controls.UserControl>("Root");
        }
    }
}
