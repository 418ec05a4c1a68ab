/*
 * Builds one inspector section in code as a rounded themed border around a single Panel that holds
 * two overlapping grids: a display row and an edit row. The two rows are switched by opposite
 * bindings on the data context's IsEditing flag, so only one shows at a time. All bindings are
 * relative paths, so they resolve against whatever data context the returned border gets. Both
 * rows bind the same power toggle and cycle commands and enable flags, so power can be controlled
 * in either mode.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Perceptron.ViewModels;
using Perceptron.ViewModels.Inspector;

namespace Perceptron.Views
{
    public partial class InspectorPanelView : UserControl
    {
        public InspectorPanelView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Static factory with no fields, so each call builds a fresh, independent control tree and
        /// nothing is shared between the sections it returns.
        /// </summary>
        private class InspectorPanelBuilder
        {
            public static object BuildRootElement(IServiceProvider serviceProvider)
            {
                var border = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 0, 6)
                };
                // A dynamic resource lookup by key, unlike a fixed brush, lets the background
                // follow later changes to the SectionBackground resource, such as a theme switch.
                border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SectionBackground"));

                // A plain Panel draws its children on top of each other in the same space, which
                // works only because the two grids below have mutually exclusive visibility.
                var panel = new Panel();
                border.Child = panel;

                // Display row, shown while not editing
                var viewGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
                panel.Children.Add(viewGrid);
                // The "!" negates the bound boolean, while the edit grid binds IsEditing directly,
                // so exactly one grid is visible for any IsEditing value.
                viewGrid.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));

                var infoStack = new StackPanel();
                viewGrid.Children.Add(infoStack);
                Grid.SetColumn(infoStack, 0);

                var nameText = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13 };
                infoStack.Children.Add(nameText);
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));

                var detailStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                infoStack.Children.Add(detailStack);

                var statusText = new TextBlock { FontSize = 11 };
                detailStack.Children.Add(statusText);
                statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
                statusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));

                var powerText = new TextBlock { FontSize = 11 };
                detailStack.Children.Add(powerText);
                powerText.Bind(TextBlock.TextProperty, new Binding("PowerText"));
                powerText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextTertiary"));
                // IsNotNull hides the power text while PowerWatts is null, so an item without a
                // power reading shows only its status.
                powerText.Bind(Visual.IsVisibleProperty, new Binding("PowerWatts") { Converter = ObjectConverters.IsNotNull });

                var delayText = new TextBlock { FontSize = 11 };
                detailStack.Children.Add(delayText);
                delayText.Bind(TextBlock.TextProperty, new Binding("CycleDelayText"));
                delayText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextTertiary"));
                // Same rule as the power text: the delay text appears only when CycleDelay is
                // non-null.
                delayText.Bind(Visual.IsVisibleProperty, new Binding("CycleDelay") { Converter = ObjectConverters.IsNotNull });

                var powerToggle = new ToggleSwitch { Margin = new Thickness(8, 0, 0, 0) };
                viewGrid.Children.Add(powerToggle);
                Grid.SetColumn(powerToggle, 1);
                // OneWay means the switch shows IsPowerEnabled but never writes a click back to
                // that property; the state change has to go through TogglePowerCommand below.
                powerToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsPowerEnabled") { Mode = BindingMode.OneWay });
                powerToggle.Bind(InputElement.IsEnabledProperty, new Binding("CanTogglePower"));
                // ToggleSwitch derives from Button through ToggleButton, so the Command property
                // registered on Button applies to it.
                powerToggle.Bind(Button.CommandProperty, new Binding("TogglePowerCommand"));

                var cycleButton = new Button
                {
                    Content = "Cycle",
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(8, 4, 8, 4),
                    FontSize = 12
                };
                viewGrid.Children.Add(cycleButton);
                Grid.SetColumn(cycleButton, 2);
                cycleButton.Bind(Button.CommandProperty, new Binding("CyclePowerCommand"));
                // CanCyclePower sets IsEnabled directly, independently of whatever the command's
                // own CanExecute reports.
                cycleButton.Bind(InputElement.IsEnabledProperty, new Binding("CanCyclePower"));

                // Edit row, shown while editing
                var editGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto,Auto") };
                panel.Children.Add(editGrid);
                editGrid.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));

                var nameBox = new TextBox
                {
                    FontSize = 12,
                    Padding = new Thickness(6, 4, 6, 4),
                    MaxLength = 31,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                editGrid.Children.Add(nameBox);
                Grid.SetColumn(nameBox, 0);
                // TextBox.Text binds two-way by default, so each edit writes straight into
                // EditName rather than into Name, which the display row keeps showing.
                nameBox.Bind(TextBox.TextProperty, new Binding("EditName"));

                var modeBox = new ComboBox
                {
                    FontSize = 11,
                    MinWidth = 90,
                    Padding = new Thickness(6, 4, 6, 4),
                    Margin = new Thickness(0, 0, 6, 0)
                };
                editGrid.Children.Add(modeBox);
                Grid.SetColumn(modeBox, 1);
                // The selected index maps by item position: index 0 is Enabled, 1 is Disabled and
                // 2 is Reset Only, so EditModeIndex 2 selects "Reset Only". Reordering the items
                // below changes that mapping.
                modeBox.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("EditModeIndex"));
                modeBox.Items.Add(new ComboBoxItem { Content = "Enabled" });
                modeBox.Items.Add(new ComboBoxItem { Content = "Disabled" });
                modeBox.Items.Add(new ComboBoxItem { Content = "Reset Only" });

                var delayBox = new TextBox
                {
                    Width = 50,
                    FontSize = 11,
                    Padding = new Thickness(6, 4, 6, 4),
                    Margin = new Thickness(0, 0, 2, 0)
                };
                editGrid.Children.Add(delayBox);
                Grid.SetColumn(delayBox, 2);
                // The delay is edited as text, and the "s" label next to it marks the value as
                // seconds; turning the text into a number is left to the bound EditCycleDelay
                // property.
                delayBox.Bind(TextBox.TextProperty, new Binding("EditCycleDelay"));

                var unitText = new TextBlock
                {
                    Text = "s",
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                editGrid.Children.Add(unitText);
                Grid.SetColumn(unitText, 3);
                unitText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextTertiary"));

                var editPowerToggle = new ToggleSwitch { Margin = new Thickness(4, 0, 0, 0) };
                editGrid.Children.Add(editPowerToggle);
                Grid.SetColumn(editPowerToggle, 4);
                // The edit row repeats the display row's power bindings so the toggle stays usable
                // while editing, because the display grid and its toggle are hidden then.
                editPowerToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsPowerEnabled") { Mode = BindingMode.OneWay });
                editPowerToggle.Bind(InputElement.IsEnabledProperty, new Binding("CanTogglePower"));
                editPowerToggle.Bind(Button.CommandProperty, new Binding("TogglePowerCommand"));

                var editCycleButton = new Button
                {
                    Content = "Cycle",
                    Margin = new Thickness(4, 0, 0, 0),
                    Padding = new Thickness(6, 4, 6, 4),
                    FontSize = 11
                };
                editGrid.Children.Add(editCycleButton);
                Grid.SetColumn(editCycleButton, 5);
                // Same command and enable flag as the display row's Cycle button, so cycling
                // behaves identically in both modes.
                editCycleButton.Bind(Button.CommandProperty, new Binding("CyclePowerCommand"));
                editCycleButton.Bind(InputElement.IsEnabledProperty, new Binding("CanCyclePower"));

                // The border is returned as object, and its bindings stay unresolved until it
                // receives a data context.
                return border;
            }
        }
    }

}
