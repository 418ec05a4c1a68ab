using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Perceptron.Converters;

[assembly: AvaloniaTestApplication(typeof(Perceptron.Tests.TestApp))]

namespace Perceptron.Tests;

/// <summary>
/// The application of the headless view tests, dressed as App.axaml dresses the program (App itself starts the
/// program's services): Fluent and DataGrid themes, the colours and the converters the views look up. Its desktop
/// lifetime has no main window until a test sets one (view models open their dialogs over it).
/// </summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void RegisterServices()
    {
        ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime();
        base.RegisterServices();
    }

    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Light;
        var baseUri = new Uri("avares://Perceptron/");
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(baseUri) { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });
        Resources.MergedDictionaries.Add(new ResourceInclude(baseUri) { Source = new Uri("avares://Perceptron/Styles/Colors.axaml") });
        Resources["ColumnIndexConverter"] = new ColumnIndexConverter();
        Resources["PreviewRowConverter"] = new PreviewRowConverter();
    }
}
