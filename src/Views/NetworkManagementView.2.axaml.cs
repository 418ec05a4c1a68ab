/*
 * Builds data grid cell content in code rather than markup, with each builder creating fresh
 * controls bound to members of the row item such as StatusText, StatusColor and StatusLabel.
 * Action buttons appear only when their row member is non-null. They reach their commands on the
 * enclosing DataGrid's DataContext and pass the row itself as the command parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Perceptron.Converters;

namespace Perceptron.Views;

public partial class NetworkManagementView : UserControl
{
    public NetworkManagementView()
    {
        InitializeComponent();
    }

    private static class CellTemplates
    {
        public static object BuildBoolToConnectedColorConverter(IServiceProvider serviceProvider)
        {
            return new BoolToConnectedColorConverter();
        }

        public static object BuildHexToColorConverter(IServiceProvider serviceProvider)
        {
            return new HexToColorConverter();
        }

        public static object BuildStatusText(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            return textBlock;
        }

        public static object BuildActionButtons(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(4, 0, 4, 0)
            };

            // Reserve and Document both key on MacAddress, so a row with a MAC shows both, while
            // Edit appears only when Reservation is set.
            panel.Children.Add(CreateActionButton("Reserve", "MacAddress", "ReserveCommand"));

            var editButton = CreateActionButton("Edit", "Reservation", "EditReservationCommand");
            ToolTip.SetTip(editButton, "Edit DHCP reservation name and IP");
            panel.Children.Add(editButton);

            panel.Children.Add(CreateActionButton("Document", "MacAddress", "DocumentCommand"));

            return panel;
        }

        public static object BuildStatusIndicatorRow(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(4, 2, 4, 2)
            };

            var indicator = new Ellipse
            {
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // StatusColor is read as a hex string; a missing or unparseable value fills the dot
            // with the green fallback rather than leaving it empty.
            indicator.Bind(Shape.FillProperty, new Binding("StatusColor") { Converter = new HexToColorConverter() });
            panel.Children.Add(indicator);

            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            label.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
            // The foreground follows the TextPrimary resource through an observable, so the label
            // picks up any later change to that resource.
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextPrimary"));
            panel.Children.Add(label);

            return panel;
        }

        private static Button CreateActionButton(string content, string visibilityPath, string commandName)
        {
            var button = new Button
            {
                Content = content,
                FontSize = 11,
                Padding = new Thickness(6, 2, 6, 2)
            };

            // IsNotNull hides the button whenever the bound row member is null.
            button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath) { Converter = ObjectConverters.IsNotNull });
            // The command belongs to the grid's view model, not the row, so the binding climbs to
            // the nearest DataGrid and reads its DataContext; for "ReserveCommand" the path
            // becomes DataContext.ReserveCommand.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
            });
            // An empty Binding yields the button's own DataContext, which is the row item, so the
            // command receives the whole row.
            button.Bind(Button.CommandParameterProperty, new Binding());

            return button;
        }
    }
}
