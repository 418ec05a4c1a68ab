using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Perceptron.ViewModels;
using Perceptron.Views;

namespace Perceptron;

public class App : Application
{
    // GPU keepalive timer (macOS only)
    private DispatcherTimer? _gpuKeepaliveTimer;

    // Number of keepalive ticks since startup, shared across timer restarts.
    private static int _keepaliveTickCount;

    // When true, GPU keepalive is active (process-level flag)
    public static bool IsGpuKeepaliveActive { get; private set; }

    // Private memory (MB) at the last keepalive log line
    private static long _lastPrivateMb;

    // Diagnostic: log current process memory snapshot. Pure read, no GC.
    private static string GetMemorySnapshot()
    {
        using var p = Process.GetCurrentProcess();
        var wsMb = p.WorkingSet64 / 1024 / 1024;
        var privateMb = p.PrivateMemorySize64 / 1024 / 1024;
        var vmMb = p.VirtualMemorySize64 / 1024 / 1024;
        // GetTotalMemory(false) does not force a collection. All figures are truncated to whole
        // MB, so 1.9 MB reads as 1.
        var gcMb = GC.GetTotalMemory(false) / 1024 / 1024;
        var gcInfo = GC.GetGCMemoryInfo();
        var heapMb = gcInfo.HeapSizeBytes / 1024 / 1024;
        var committedMb = gcInfo.TotalCommittedBytes / 1024 / 1024;
        var pinned = gcInfo.PinnedObjectsCount;
        return $"ws={wsMb}MB private={privateMb}MB virt={vmMb}MB managed={gcMb}MB heap={heapMb}MB committed={committedMb}MB pinned={pinned}";
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public void OnAboutClick(object sender, EventArgs e)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            && desktop.MainWindow is not null)
        {
            var about = new AboutDialog();
            // ShowDialog is not awaited, so the handler returns while the dialog stays modal to
            // the main window.
            about.ShowDialog(desktop.MainWindow);
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // This runs before the MainWindow is constructed, so the window's bindings are created
            // after the plugin has been removed.
            DisableAvaloniaDataAnnotationValidation();

            var vm = Program.Services.GetRequiredService<MainWindowViewModel>();
            desktop.MainWindow = new MainWindow
            {
                DataContext = vm,
            };

            // Start GPU keepalive timer on macOS (not needed on Linux/Windows)
            if (OperatingSystem.IsMacOS())
            {
                // This is the only place activation handlers are attached, so ping and outlet
                // monitoring pause and resume with window focus only on macOS. On other systems
                // they keep running in the background.
                StartGpuKeepaliveTimer(desktop.MainWindow);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Starts a timer that forces Avalonia to re-compose the window every 30 seconds,
    /// only when the window is currently visible.
    /// 
    /// The timer is stopped when the window is deactivated and started again
    /// when it is activated.
    /// </summary>
    private void StartGpuKeepaliveTimer(Window mainWindow)
    {
        // Under software rendering there is no GPU context to keep alive;
        // only pause and resume monitoring with window activation.
        if (Program.UsingSoftwareRendering)
        {
            Log.Information("GPU keepalive timer disabled (using software rendering)");
            mainWindow.Activated += (_, _) =>
            {
                if (mainWindow.DataContext is MainWindowViewModel vm2)
                {
                    vm2.ResumePingMonitor();
                    vm2.Inspector.ResumeOutletRefreshTimer();
                }
            };
            mainWindow.Deactivated += (_, _) =>
            {
                if (mainWindow.DataContext is MainWindowViewModel vm2)
                {
                    vm2.PausePingMonitor();
                    vm2.Inspector.PauseOutletRefreshTimer();
                }
            };
            return;
        }

        _gpuKeepaliveTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };

        _gpuKeepaliveTimer.Tick += (_, _) =>
        {
            // The count is static and increments even while the window is hidden. At 30 s per
            // tick, modulo 4 gives one line about every 2 minutes.
            _keepaliveTickCount++;

            // Only touch the visual tree when the window is actually visible.
            bool doInvalidate = mainWindow.IsVisible;
            if (doInvalidate)
            {
                mainWindow.InvalidateVisual();
            }

            // Log every 4th tick (~2 min) or whenever private memory has
            // grown by more than 5 MB since the last log line.
            using var curProc = Process.GetCurrentProcess();
            var curPrivateMb = curProc.PrivateMemorySize64 / 1024 / 1024;
            // _lastPrivateMb starts at 0, so any tick sees private memory above 5 MB as growth.
            // For example, last logged 100 MB and now 106 MB logs (6 > 5), while 105 MB does not.
            var shouldLog = (_keepaliveTickCount % 4 == 0) ||
                            curPrivateMb - _lastPrivateMb > 5;
            if (shouldLog)
            {
                Log.Information(
                    "KEEPALIVE: tick={Tick} interval=30s active={Active} visible={Visible} state={State} doInvalidate={DoInvalidate} | {Memory}",
                    _keepaliveTickCount,
                    mainWindow.IsActive,
                    mainWindow.IsVisible,
                    mainWindow.WindowState,
                    doInvalidate,
                    GetMemorySnapshot());
                // This is updated only when a line is written, so slow growth accumulates against
                // the last logged value until it crosses 5 MB.
                _lastPrivateMb = curPrivateMb;
            }
        };
        _gpuKeepaliveTimer.Start();

        // When the window is activated, restart the timer and redraw once.
        mainWindow.Activated += (_, _) =>
        {
            _gpuKeepaliveTimer?.Start();
            // This flag is set only by these handlers. It stays false until the first activation
            // even though the timer is already running, and the software-rendering path never sets
            // it.
            IsGpuKeepaliveActive = true;
            Log.Information("WINDOW: event=Activated keepalive=started | {Memory}", GetMemorySnapshot());

            // An immediate redraw avoids waiting up to 30 s for the next tick.
            mainWindow.InvalidateVisual();

            // Resume tab-aware monitoring now that we're visible again.
            if (mainWindow.DataContext is MainWindowViewModel vm)
            {
                vm.ResumePingMonitor();
                vm.Inspector.ResumeOutletRefreshTimer();
            }
        };

        // When the window is deactivated, stop the timer.
        mainWindow.Deactivated += (_, _) =>
        {
            _gpuKeepaliveTimer?.Stop();
            IsGpuKeepaliveActive = false;
            Log.Information("WINDOW: event=Deactivated keepalive=stopped | {Memory}", GetMemorySnapshot());

            // Pause tab-aware monitoring while the user isn't looking.
            if (mainWindow.DataContext is MainWindowViewModel vm)
            {
                vm.PausePingMonitor();
                vm.Inspector.PauseOutletRefreshTimer();
            }
        };
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode",
        Justification = "Avalonia's DataValidators is reflection-based but required for proper binding validation.")]
    private void DisableAvaloniaDataAnnotationValidation()
    {
        // ToArray takes a snapshot first, because removing plugins from the collection while the
        // OfType query is still enumerating it would throw.
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        foreach (var plugin in dataValidationPluginsToRemove)
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }
}
