using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Perceptron.Views.Controls;

/// <summary>
/// A link: shows Label (or the Url when there is no label) and opens the Url in the browser on click.
/// </summary>
public class ClickableUrl : TextBlock
{
    public static readonly StyledProperty<string?> UrlProperty =
        AvaloniaProperty.Register<ClickableUrl, string?>(nameof(Url));

    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<ClickableUrl, string?>(nameof(Label));

    public string? Url
    {
        get => GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(TextBlock);

    public ClickableUrl()
    {
        // A background makes the whole text area take the click, not only the glyphs.
        Background = Brushes.Transparent;
        Cursor = new Cursor(StandardCursorType.Hand);
        TextDecorations = Avalonia.Media.TextDecorations.Underline;
        Bind(ForegroundProperty, this.GetResourceObservable("AccentText"));
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == UrlProperty || change.Property == LabelProperty)
        {
            Text = string.IsNullOrEmpty(Label) ? Url : Label;
            ToolTip.SetTip(this, Url);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (e.InitialPressMouseButton != MouseButton.Left || string.IsNullOrEmpty(Url))
            return;

        try
        {
            Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // No browser to open it with: the link stays as it is.
        }
    }
}
