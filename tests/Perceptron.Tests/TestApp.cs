using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Perceptron.Tests.TestApp))]

namespace Perceptron.Tests;

/// <summary>
/// The program's App (App.axaml: themes, colours, converters) for the headless view tests. Its desktop lifetime
/// has no main window until a test opens one, as App.OnFrameworkInitializationCompleted does once Program.Main has
/// built the services (view models open their dialogs over it).
/// </summary>
public class TestApp : App
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void RegisterServices()
    {
        ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime();
        base.RegisterServices();
    }

    public override void OnFrameworkInitializationCompleted()
    {
    }
}
