/*
 * Builds the inspector panel's controls in code. InitializeComponent either passes the view to
 * ComponentInitializer, when one is set, or loads its XAML. The nested builder's static factories
 * each create a ClickableUrl link, a ServiceTag, a key/value row or a horizontal wrap panel, and
 * bind their properties to named paths on the data context. None of the factories reads its
 * IServiceProvider argument.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Perceptron.Views.Controls;
namespace Perceptron.Views
{
    public partial class InspectorPanelView : UserControl
    {
        /// <summary>
        /// A set ComponentInitializer replaces XAML loading entirely, and the early return keeps
        /// AvaloniaXamlLoader from also running.
        /// </summary>
        private static void InitializeComponent(InspectorPanelView view)
        {
            if (ComponentInitializer != null)
            {
                ComponentInitializer.Invoke(view);
                return;
            }
            AvaloniaXamlLoader.Load(view);
        }
        private class InspectorPanelBuilder
        {
            public static object BuildUrlLink(IServiceProvider serviceProvider)
            {
                var urlLink = new ClickableUrl();
                urlLink.Bind(ClickableUrl.UrlProperty, new Binding("Url"));
                urlLink.Bind(ClickableUrl.LabelProperty, new Binding("Label"));
                // The 4-unit bottom gap spaces stacked links; BuildUrlLinkSpaced differs only by
                // using 8.
                urlLink.Margin = new Thickness(0.0, 0.0, 0.0, 4.0);
                return urlLink;
            }

            public static object BuildWrapPanel(IServiceProvider serviceProvider)
            {
                var wrapPanel = new WrapPanel();
                // Set at Template priority, so a local value assigned later overrides this
                // orientation.
                wrapPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return wrapPanel;
            }

            public static object BuildServiceTag(IServiceProvider serviceProvider)
            {
                var serviceTag = new ServiceTag();
                serviceTag.Bind(ServiceTag.ServiceNameProperty, new Binding("ServiceName"));
                serviceTag.Bind(ServiceTag.PortProperty, new Binding("Port"));
                serviceTag.Bind(ServiceTag.ProtocolProperty, new Binding("Protocol"));
                // Right and bottom gaps of 6 separate tags as the wrap panel flows them across and
                // onto new lines.
                serviceTag.Margin = new Thickness(0.0, 0.0, 6.0, 6.0);
                return serviceTag;
            }

            public static object BuildUrlLinkSpaced(IServiceProvider serviceProvider)
            {
                var urlLink = new ClickableUrl();
                urlLink.Bind(ClickableUrl.UrlProperty, new Binding("Url"));
                urlLink.Bind(ClickableUrl.LabelProperty, new Binding("Label"));
                urlLink.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
                return urlLink;
            }

            public static object BuildEntryRow(IServiceProvider serviceProvider)
            {
                var grid = new Grid();
                var columns = new ColumnDefinitions();
                columns.Capacity = 2;
                // The Auto column fits the widest key, at least its 100-unit MinWidth, and the
                // star column gives the value all remaining width.
                columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
                columns.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
                grid.ColumnDefinitions = columns;
                grid.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);

                var keyText = new TextBlock();
                grid.Children.Add(keyText);
                Grid.SetColumn(keyText, 0);
                keyText.Bind(TextBlock.TextProperty, new Binding("Key"));
                // The resource is bound as an observable, so the colour follows later changes to
                // TextSecondary.
                keyText.Bind(TextBlock.ForegroundProperty, keyText.GetResourceObservable("TextSecondary"));
                keyText.FontSize = 12.0;
                keyText.MinWidth = 100.0;
                keyText.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
                keyText.VerticalAlignment = VerticalAlignment.Top;

                // SelectableTextBlock lets the value be selected and copied while still using
                // TextBlock's Text and Foreground properties.
                var valueText = new SelectableTextBlock();
                grid.Children.Add(valueText);
                Grid.SetColumn(valueText, 1);
                valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
                valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("TextPrimary"));
                valueText.FontSize = 12.0;
                valueText.FontFamily = new FontFamily("Cascadia Code, Consolas, monospace");
                // Wrapping keeps long values inside the star column instead of widening the grid.
                valueText.TextWrapping = TextWrapping.Wrap;
                valueText.VerticalAlignment = VerticalAlignment.Top;

                return grid;
            }
        }
    }
}
