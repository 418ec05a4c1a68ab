/*
 * Draws a status circle whose brush and label come from the integer Status property. StatusColor
 * and StatusText are read-only direct properties computed from Status. They have no backing field,
 * so OnPropertyChanged raises their changes whenever Status changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace Perceptron.Views.Controls;

/// <summary>
/// A circle that displays green when online (Status = 1) or gray when offline (Status = 0).
/// </summary>
public partial class StatusIndicator : UserControl
{
    public static readonly StyledProperty<int> StatusProperty =
        AvaloniaProperty.Register<StatusIndicator, int>(nameof(Status), 0);

    /// <summary>
    /// Static, so every indicator shares these two brush instances.
    /// </summary>
    private static readonly Avalonia.Media.IBrush OnlineBrush = new SolidColorBrush(Color.Parse("#4CAF50"));
    private static readonly Avalonia.Media.IBrush OfflineBrush = new SolidColorBrush(Color.Parse("#9E9E9E"));

    public int Status
    {
        get => GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    /// <summary>
    /// Only a value of exactly 1 counts as online; any other number uses the offline brush.
    /// </summary>
    public Avalonia.Media.IBrush StatusColor => Status == 1 ? OnlineBrush : OfflineBrush;
    public static readonly Avalonia.DirectProperty<StatusIndicator, Avalonia.Media.IBrush> StatusColorProperty =
        AvaloniaProperty.RegisterDirect<StatusIndicator, Avalonia.Media.IBrush>(nameof(StatusColor), o => o.StatusColor);

    public string StatusText => Status == 1 ? "Online" : "Offline";
    public static readonly Avalonia.DirectProperty<StatusIndicator, string> StatusTextProperty =
        AvaloniaProperty.RegisterDirect<StatusIndicator, string>(nameof(StatusText), o => o.StatusText);

    public StatusIndicator()
    {
        InitializeComponent();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == StatusProperty)
        {
            // Bindings to the direct properties only refresh on this raise; the old value is
            // passed as a default, not the earlier brush or text.
            RaisePropertyChanged(StatusColorProperty, default(Avalonia.Media.IBrush), StatusColor);
            RaisePropertyChanged(StatusTextProperty, default(string), StatusText);
        }
    }
}
