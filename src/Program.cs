/*
 * Starts the desktop application and wires its services together. Main runs the Velopack lifecycle
 * hooks, sets up Serilog to write to the console and to a daily file, and hooks process-wide
 * exception handlers. It then builds the dependency-injection container through ConfigureServices
 * and initializes the database and OvrC settings on the calling thread. Several other loads run as
 * fire-and-forget background tasks before Main hands control to Avalonia until the window lifetime
 * ends. On macOS the renderer is chosen from environment variables and then from VM detection,
 * which runs shell commands through RunCommand; that choice is logged at start-up, applied in
 * BuildAvaloniaApp and recorded in UsingSoftwareRendering.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Dialogs;
using Velopack;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Perceptron.Services.Credentials;
using Perceptron.Services.Data;
using Perceptron.Services.Lookup;
using Perceptron.Services.Discovery;
using Perceptron.Services.IPAM;
using Perceptron.Services.OvrC;
using Perceptron.Services.Comparison;
using Perceptron.Services.Platform;
using Perceptron.Services.Search;
using Perceptron.Services.SNMP;
using Perceptron.Services.SNMP.Profiles;
using Perceptron.Services.Export;
using Perceptron.Services.Update;
using Perceptron.Services.Firewall;
using Perceptron.Services.Documentation;
using Perceptron.Services.Documentation.GoogleSheets;
using Perceptron.Services.Documentation.GoogleDrive;
using Serilog;

namespace Perceptron;

/// <summary>
/// Perceptron - Network Infrastructure Discovery Tool
/// Entry point with Serilog configuration and dependency injection setup
/// </summary>
sealed class Program
{
    /// <summary>
    /// Holds the container as a static locator and is assigned in Main before any service is
    /// resolved. Until then it is null despite the null-forgiving initializer, so reading a member
    /// of it earlier throws.
    /// </summary>
    public static IServiceProvider Services { get; internal set; } = null!;

    // Initialization-only entry point: Main takes string[] out of necessity of the runtime,
    // but the array is intentionally unused (no CLI subcommands consume command-line arguments).
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "SonarAnalyzer.CSharp",
        "S1172:Unused method parameters should be removed",
        Justification = "Main(string[]) is a mandated CLR entry-point signature; args are intentionally unused.")]
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must run first - handles install/update/uninstall lifecycle hooks
        VelopackApp.Build().Run();

        // CRITICAL: Configure Serilog BEFORE anything else to capture freeze context
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Perceptron",
            "logs",
            "perceptron-.log");

        // Serilog turns the "perceptron-.log" name into one file per day by inserting the date
        // before the extension. With retainedFileCountLimit 7, the eighth-oldest file is deleted
        // when a new one rolls, and shared:false gives this process sole write access to the file.
        // ConfigureServices later routes ILogger<T> into this same static logger, so it has to
        // exist before the container is built.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()  // Debug level for comprehensive freeze investigation
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                logPath,
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: 7,
                shared: false)
            .CreateLogger();

        // Global exception handlers for crash diagnostics
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            // ExceptionObject is typed as object, so a thrown non-Exception value gives null here
            // and the template logs empty Type and Message fields instead of failing.
            var ex = e.ExceptionObject as Exception;
            Log.Fatal(ex, "UNHANDLED EXCEPTION (IsTerminating={Terminating}): {Type} - {Message}",
                e.IsTerminating,
                ex?.GetType().Name,
                ex?.Message);
            // The process may end right after this handler returns when IsTerminating is true, so
            // buffered log events are flushed now or they would be lost.
            Log.CloseAndFlush();
        };

        // Fires when a faulted Task is garbage-collected without anyone reading its exception. The
        // background start-up tasks below catch their own exceptions, so they do not reach this
        // handler.
        TaskScheduler.UnobservedTaskException += (sender, e) =>
        {
            Log.Error(e.Exception, "UNOBSERVED TASK EXCEPTION: {Type} - {Message}",
                e.Exception.GetType().Name,
                e.Exception.Message);
            // Marks the exception as observed so the runtime takes no further escalation step
            // after it has been logged.
            e.SetObserved();
        };

        // Every failure in the start-up sequence below reaches the catch, is logged as fatal and
        // is rethrown, so the process still ends with the exception.
        try
        {
            // IsRunningInVm in the next statement runs on every OS, not only macOS, and only feeds
            // this diagnostic line. On a machine that lacks the commands it uses, it reports
            // false.
            var renderMode = GetSelectedRenderMode();
            Log.Information("STARTUP: OS={OS} Arch={Arch} VM={IsVM} RenderMode={RenderMode} KeepaliveInterval=30s",
                Environment.OSVersion,
                System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture,
                IsRunningInVm(),
                renderMode);

            // Logged after the environment line, so a log file always shows platform and render
            // details before any service start-up entries.
            Log.Information("Starting Perceptron application");

            // Register services
            Services = ConfigureServices();

            // Initialize database
            var dbInit = Services.GetRequiredService<DatabaseInitializer>();
            // Blocks the STA thread until the database is ready, because the services and UI
            // created later depend on it. GetAwaiter().GetResult() rethrows the original exception
            // rather than an AggregateException, and a failure here aborts start-up through the
            // outer catch.
            dbInit.InitializeAsync().GetAwaiter().GetResult();
            Log.Information("Database initialized at {Path}", dbInit.DatabasePath);

            // Initialize Apple device database, then download an update if one is available
            var appleDbService = Services.GetRequiredService<IAppleDbUpdateService>();
            // The discarded task runs on the thread pool while the UI starts, so nothing waits for
            // the Apple database. Any failure is contained by the inner catch and logged as a
            // warning.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The local database is initialized before the update check so
                    // ShouldUpdateAsync has an existing database to compare against.
                    await appleDbService.InitializeIfNeededAsync().ConfigureAwait(false);

                    if (await appleDbService.ShouldUpdateAsync().ConfigureAwait(false))
                    {
                        Log.Information("Apple device database update available, downloading...");
                        // A false result is not logged, so a download that reports no update
                        // leaves only the preceding "available" line in the log.
                        var updated = await appleDbService.UpdateDatabaseAsync().ConfigureAwait(false);
                        if (updated)
                        {
                            Log.Information("Apple device database updated successfully");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to initialize/update Apple device database");
                }
            });

            // Initialize vendor model databases
            var vendorModelService = Services.GetRequiredService<IVendorModelLookupService>();
            // Both vendors share one try block. If initializing "ecobee" throws, "nest" is neither
            // initialized nor checked for updates, and the single warning below covers both.
            _ = Task.Run(async () =>
            {
                try
                {
                    await vendorModelService.InitializeIfNeededAsync("ecobee").ConfigureAwait(false);
                    await vendorModelService.InitializeIfNeededAsync("nest").ConfigureAwait(false);

                    // Check for updates
                    foreach (var vendor in new[] { "ecobee", "nest" })
                    {
                        // Vendors are checked one after another, so an exception for "ecobee" in
                        // this loop skips the "nest" update.
                        if (await vendorModelService.ShouldUpdateAsync(vendor).ConfigureAwait(false))
                        {
                            Log.Information("Vendor model database update available for {Vendor}, downloading...", vendor);
                            var updated = await vendorModelService.UpdateDatabaseAsync(vendor).ConfigureAwait(false);
                            if (updated)
                            {
                                Log.Information("Vendor model database updated successfully for {Vendor}", vendor);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to initialize/update vendor model database");
                }
            });

            // Load SNMP settings on startup
            var snmpSettings = Services.GetRequiredService<ISnmpSettingsService>();
            // The window may open before this load finishes. The Enabled value in the log line is
            // read only after LoadAsync completes.
            _ = Task.Run(async () =>
            {
                try
                {
                    await snmpSettings.LoadAsync().ConfigureAwait(false);
                    Log.Information("SNMP settings loaded (Enabled={Enabled})", snmpSettings.IsSnmpEnabled);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to load SNMP settings");
                }
            });

            // Load OvrC settings on startup
            var ovrCSettings = Services.GetRequiredService<IOvrCSettingsService>();
            try
            {
                // Unlike the neighbouring loads, OvrC settings are loaded synchronously, so they
                // are in place before the UI starts. A failure is only logged and start-up
                // continues.
                ovrCSettings.LoadAsync().GetAwaiter().GetResult();
                Log.Information("OvrC settings loaded (Enabled={Enabled})", ovrCSettings.IsEnabled);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load OvrC settings");
            }

            // Initialize device profile service on startup
            var profileService = Services.GetRequiredService<IDeviceProfileService>();
            // Device profiles load in the background, so UI code that runs early may see them
            // before the load has completed.
            _ = Task.Run(async () =>
            {
                try
                {
                    await profileService.LoadAsync().ConfigureAwait(false);
                    Log.Information("Device profiles loaded");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to load device profiles");
                }
            });

            // Initialize firewall integration manager on startup
            var firewallManager = Services.GetRequiredService<IFirewallIntegrationManager>();
            // Firewall and documentation managers are initialized concurrently with each other and
            // with the UI. Their Enabled flags are logged only after each InitializeAsync
            // finishes.
            _ = Task.Run(async () =>
            {
                try
                {
                    await firewallManager.InitializeAsync().ConfigureAwait(false);
                    Log.Information("Firewall integration initialized (Enabled={Enabled})", firewallManager.IsEnabled);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to initialize firewall integration");
                }
            });

            // Initialize documentation integration manager on startup
            var docManager = Services.GetRequiredService<IDocumentationIntegrationManager>();
            _ = Task.Run(async () =>
            {
                try
                {
                    await docManager.InitializeAsync().ConfigureAwait(false);
                    Log.Information("Documentation integration initialized (Enabled={Enabled})", docManager.IsEnabled);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to initialize documentation integration");
                }
            });

            // Start Avalonia application
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // Reached for failures in start-up or inside the Avalonia lifetime. The rethrow keeps
            // the crash visible to the runtime after it has been logged.
            Log.Fatal(ex, "Application terminated unexpectedly");
            throw;
        }
        finally
        {
            // Runs after StartWithClassicDesktopLifetime returns when the last window closes, or
            // after the fatal log. Either way, pending file writes reach disk before the process
            // ends.
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Configure dependency injection services for the application
    /// </summary>
    internal static IServiceProvider ConfigureServices()
    {
        // Registers every service as a singleton except the view models. Main resolves the first
        // of them, DatabaseInitializer, right after this returns.
        var services = new ServiceCollection();

        // Register logging
        services.AddLogging(builder =>
        {
            // Clearing the default providers and adding Serilog without arguments sends every
            // ILogger<T> to the static Log.Logger set up in Main.
            builder.ClearProviders();
            builder.AddSerilog();
        });

        // Register Services

        // Configuration
        services.AddSingleton<DatabaseInitializer>();

        // Data Services
        services.AddSingleton<IDeviceRepository, DeviceRepository>();

        // Discovery Services
        services.AddSingleton<INetworkInterfaceService, NetworkInterfaceService>();
        // On Linux neither branch below runs, so no IArpCachePrePopulator is registered there.
        services.AddSingleton<IArpCacheService, ArpCacheService>();

        // ARP Cache Pre-Populator (platform-specific)
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IArpCachePrePopulator, WindowsArpCachePrePopulator>();
        }
        else if (OperatingSystem.IsMacOS())
        {
            services.AddSingleton<IArpCachePrePopulator, MacOsArpCachePrePopulator>();
        }

        services.AddSingleton<IHostScanner, AngryStyleHostScanner>();

        // Platform-specific mDNS scanner
        if (!OperatingSystem.IsMacOS())
        {
            // The managed client has nothing Windows-only, so Windows and Linux both use it.
            services.AddSingleton<IMdnsScanner, MdnsScanner>();
        }
        else
        {
            // On macOS the mDNS scanner is a separate implementation. Every other OS, Linux
            // included, takes the managed MdnsScanner branch above.
            services.AddSingleton<IMdnsScanner, MacOsMdnsScanner>();
        }

        services.AddSingleton<IDnsLookupService, DnsLookupService>();
        services.AddSingleton<ISsdpScanner, SsdpScanner>();
        services.AddSingleton<ISddpScanner, SddpScanner>();
        services.AddSingleton<INetBiosScanner, NetBiosScanner>();
        services.AddSingleton<ILlmnrScanner, LlmnrScanner>();
        services.AddSingleton<IMacVendorService, MacVendorService>();
        services.AddSingleton<IPortScanner, PortScanner>();
        services.AddSingleton<ISmbScanner, SmbScanner>();
        services.AddSingleton<INetworkScanner, NetworkScanner>();

        // SNMP Services
        services.AddSingleton<ISnmpScanner, SnmpScanner>();
        services.AddSingleton<ISwitchPortMapper, SwitchPortMapper>();
        services.AddSingleton<ISnmpCredentialsRepository, SnmpCredentialsRepository>();
        services.AddSingleton<ISnmpSettingsRepository, SnmpSettingsRepository>();
        services.AddSingleton<ISwitchPortMappingRepository, SwitchPortMappingRepository>();
        services.AddSingleton<ISnmpSettingsService, SnmpSettingsService>();
        services.AddSingleton<ISnmpTableWalker, SnmpTableWalker>();
        // Only one SNMP vendor profile is registered. Additional registrations of
        // ISnmpVendorProfile would add to what IEnumerable<ISnmpVendorProfile> resolves, while a
        // single resolve returns the last one registered.
        services.AddSingleton<ISnmpVendorProfile, RuckusUnleashedProfile>();
        services.AddSingleton<ISnmpProfileRegistry, SnmpProfileRegistry>();

        // Credential Store (platform-specific)
        if (OperatingSystem.IsWindows())
        {
            // The final else makes the Linux store the choice for every OS that is neither Windows
            // nor macOS.
            services.AddSingleton<ICredentialStore, WindowsCredentialStore>();
        }
        else if (OperatingSystem.IsMacOS())
        {
            services.AddSingleton<ICredentialStore, MacOsCredentialStore>();
        }
        else
        {
            services.AddSingleton<ICredentialStore, LinuxCredentialStore>();
        }

        // OvrC Integration Services
        services.AddSingleton<IOvrCSettingsRepository, OvrCSettingsRepository>();
        services.AddSingleton<IOvrCSettingsService, OvrCSettingsService>();
        // Each OvrC service sets Timeout on its HttpClient, which the shared client rejects once it
        // has sent a request, so each gets a client of its own.
        services.AddSingleton<IOvrCAuthService>(sp => ActivatorUtilities.CreateInstance<OvrCAuthService>(sp, new HttpClient()));
        services.AddSingleton<IOvrCDeviceService>(sp => ActivatorUtilities.CreateInstance<OvrCDeviceService>(sp, new HttpClient()));
        services.AddSingleton<IOvrCOutletService>(sp => ActivatorUtilities.CreateInstance<OvrCOutletService>(sp, new HttpClient()));
        services.AddSingleton<IOvrCIntegrationManager, OvrCIntegrationManager>();
        // The OvrC manager and enricher take no explicit arguments, so the container resolves all
        // their dependencies, including the three client-owning services above.
        services.AddSingleton<IOvrCEnricher, OvrCEnricher>();

        // Firewall Integration Services
        services.AddSingleton<IFirewallSettingsRepository, FirewallSettingsRepository>();
        services.AddSingleton<IFirewallSettingsService, FirewallSettingsService>();
        services.AddSingleton<IFirewallIntegrationManager, FirewallIntegrationManager>();

        // Documentation Integration Services
        services.AddSingleton<IDocumentationSettingsRepository, DocumentationSettingsRepository>();
        services.AddSingleton<ISheetProfileRepository, SheetProfileRepository>();
        services.AddSingleton<IDocumentationSettingsService, DocumentationSettingsService>();
        services.AddSingleton<GoogleSheetsAuthService>();
        services.AddSingleton<GoogleSheetsProvider>();
        // Register GoogleSheetsProvider as IDocumentationProvider (primary provider)
        services.AddSingleton<IDocumentationProvider>(sp => sp.GetRequiredService<GoogleSheetsProvider>());
        services.AddSingleton<IDocumentationIntegrationManager, DocumentationIntegrationManager>();
        // Google Drive access and column-mapping detection are registered separately from the
        // Sheets provider and are resolved on demand by whatever depends on them.
        services.AddSingleton<IGoogleDriveService, GoogleDriveService>();
        services.AddSingleton<IColumnMappingDetector, ColumnMappingDetector>();

        // Device Profile Services
        services.AddSingleton<IDeviceProfileRepository, DeviceProfileRepository>();
        services.AddSingleton<IDeviceProfileService, DeviceProfileService>();

        // IPAM Services (IP Address Management)
        services.AddSingleton<IIpAllocationService, IpAllocationService>();

        // Scan Comparison Services
        services.AddSingleton<IComparisonService, ComparisonService>();

        // Advanced Search Services
        services.AddSingleton<IDeviceSearchService, DeviceSearchService>();

        // Vendor Lookup Services
        services.AddSingleton<HttpClient>();
        services.AddSingleton<IMacVendorUpdateService, MacVendorUpdateService>();
        // Apple Device Repository (for local Apple device database)
        services.AddSingleton<IAppleDeviceRepository, AppleDeviceRepository>();

        // AppleDB Updates Service
        services.AddSingleton<IAppleDbUpdateService, AppleDbUpdateService>();

        // Apple Device Lookup Service (uses local database for better model identification)
        services.AddSingleton<IAppleDeviceLookupService, AppleDeviceLookupService>();
        // Vendor Model Repository (for ecobee, nest, etc. databases)
        services.AddSingleton<IVendorModelRepository, VendorModelRepository>();

        // Vendor Model Lookup Service (uses vendor-specific databases for model identification)
        services.AddSingleton<IVendorModelLookupService, VendorModelLookupService>();

        // Individual Vendor Profiles
        services.AddSingleton<Services.Lookup.Vendors.ISonosHouseholdService, Services.Lookup.Vendors.SonosHouseholdService>();
        // All these profiles share the IVendorProfile service type. Resolving
        // IEnumerable<IVendorProfile> yields all eleven in registration order, from Sonos to
        // Lutron, while a single resolve returns only LutronVendorProfile, the last one
        // registered.
        services.AddSingleton<Services.Lookup.Vendors.IVendorProfile, Services.Lookup.Vendors.SonosVendorProfile>();
        services.AddSingleton<Services.Lookup.Vendors.IVendorProfile, Services.Lookup.Vendors.AppleVendorProfile>();
        services.AddSingleton<Services.Lookup.Vendors.IVendorProfile, Services.Lookup.Vendors.EcobeeVendorProfile>();
        services.AddSingleton<Services.Lookup.Vendors.IVendorProfile, Services.Lookup.Vendors.NestVendorProfile>();
        services.AddSingleton<Services.Lookup.Vendors.IVendorProfile, Services.Lookup.Vendors.RokuVendorProfile>();
        services.AddSingleton<Services.Lookup.Vendors.IVendorProfile, Services.Lookup.Vendors.PhilipsHueVendorProfile>();
        services.AddSingleton<Services.Lookup.Vendors.IVendorProfile, Services.Lookup.Vendors.TpLinkKasaVendorProfile>();
        services.AddSingleton<Services.Lookup.Vendors.IVendorProfile, Services.Lookup.Vendors.SynologyNasVendorProfile>();
        services.AddSingleton<Services.Lookup.Vendors.IVendorProfile, Services.Lookup.Vendors.QnapNasVendorProfile>();
        // IoT / audio / lighting profiles
        services.AddSingleton<Services.Lookup.Vendors.IVendorProfile, Services.Lookup.Vendors.AmazonEchoVendorProfile>();
        services.AddSingleton<Services.Lookup.Vendors.IVendorProfile, Services.Lookup.Vendors.LutronVendorProfile>();
        // The profile manager is registered after all profiles, but order does not matter to the
        // container: the profile set is resolved whenever the manager is first created.
        services.AddSingleton<Services.Lookup.Vendors.IVendorProfileManager, Services.Lookup.Vendors.VendorProfileManager>();

        // Post-Discovery Enrichment Services
        services.AddSingleton<INameScoringService, NameScoringService>();
        services.AddSingleton<IBannerGrabber, BannerGrabber>();
        services.AddSingleton<IDeviceClassifier, DeviceClassifier>();
        services.AddSingleton<ITeslaWallConnectorEnricher, TeslaWallConnectorEnricher>();
        services.AddSingleton<ISenseEnergyMonitorEnricher, SenseEnergyMonitorEnricher>();
        services.AddSingleton<IDhcpHostnameEnricher, DhcpHostnameEnricher>();
        // The enrichers registered above are singletons too, so each has one instance shared by
        // the post-discovery enricher and any other consumer.
        services.AddSingleton<IPostDiscoveryEnricher, PostDiscoveryEnricher>();
        services.AddSingleton<IUrlValidationService, UrlValidationService>();
        services.AddSingleton<IScanPerformanceLogger, ScanPerformanceLogger>();

        // Export Services
        services.AddSingleton<ICsvExportService, CsvExportService>();

        // Update Service
        services.AddSingleton<IUpdateService, VelopackUpdateService>();

        // Platform Services
        services.AddSingleton<IPlatformInfo, PlatformInfo>();
        // IShellExecutor is registered on every OS. The privilege service below is registered only
        // for Windows, macOS or Linux, so any other OS gets none.
        services.AddSingleton<IShellExecutor, ShellExecutor>();
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IPrivilegeService, WindowsPrivilegeService>();
        }
        else if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
        {
            services.AddSingleton<IPrivilegeService, UnixPrivilegeService>();
        }

        // Register ViewModels
        services.AddTransient<ViewModels.MainWindowViewModel>();
        services.AddTransient<ViewModels.ToolbarViewModel>();
        services.AddTransient<ViewModels.DeviceTableViewModel>();
        services.AddTransient<ViewModels.SettingsViewModel>();
        services.AddTransient<ViewModels.NetworkManagementViewModel>();

        // The container creates each singleton lazily on its first resolve, so constructors run at
        // the Main calls that follow or later, not here.
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Set to true if rendering is set to Software on macOS
    /// </summary>
    public static bool UsingSoftwareRendering { get; private set; }

    /// <summary>
    /// Avalonia configuration with platform-specific options.
    /// Made public for Avalonia.Designer.HostBuilder compatibility.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        // UsePlatformDetect picks the windowing backend for the current OS. LogToTrace sends
        // Avalonia's own diagnostics to Trace, separate from the Serilog pipeline.
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

        // Avalonia's own file dialogs: Linux without a desktop portal or GTK has no other.
        if (OperatingSystem.IsLinux())
        {
            // Each Use and With call returns the builder, so the result is reassigned to keep the
            // option.
            builder = builder.UseManagedSystemDialogs();
        }

        // On macOS, use Software rendering in VMs (or when forced),
        // otherwise OpenGL rendering with Metal as fallback.
        if (OperatingSystem.IsMacOS())
        {
            // ShouldUseSoftwareRendering is evaluated a second time here, independently of the
            // start-up log line. The result is kept in UsingSoftwareRendering, which stays false
            // on every other OS.
            var shouldUseSoftware = ShouldUseSoftwareRendering();
            UsingSoftwareRendering = shouldUseSoftware;

            if (shouldUseSoftware)
            {
                // Only Software is listed, so Avalonia has no GPU mode to fall back to.
                builder = builder.With(new AvaloniaNativePlatformOptions
                {
                    RenderingMode = new[] { AvaloniaNativeRenderingMode.Software }
                });
                Log.Information("macOS: Using Software rendering (VM detected or forced via environment)");
            }
            else
            {
                // Avalonia tries the modes in array order: OpenGL first, and Metal only if OpenGL
                // cannot be initialized.
                builder = builder.With(new AvaloniaNativePlatformOptions
                {
                    RenderingMode = new[] { AvaloniaNativeRenderingMode.OpenGl, AvaloniaNativeRenderingMode.Metal }
                });
                Log.Information("macOS: Using OpenGL rendering (Metal fallback) to prevent GPU context crashes");
            }
        }

        // Also used by the designer host, so nothing in here depends on the DI container or on
        // Services being set.
        return builder;
    }

    /// <summary>
    /// Determine if software rendering should be used on macOS.
    /// Returns true if:
    /// - PERCEPTRON_FORCE_SOFTWARE_RENDERING=1 environment variable is set (forced software)
    /// - Running in a VM (auto-detected, or unless forced otherwise with PERCEPTRON_FORCE_GPU_RENDERING)
    /// </summary>
    private static bool ShouldUseSoftwareRendering()
    {
        // Environment variable to force GPU rendering (overrides VM detection)
        // This is useful in VMs where GPU passthrough is enabled
        var forceGpu = Environment.GetEnvironmentVariable("PERCEPTRON_FORCE_GPU_RENDERING");
        // The checks run in a fixed order: forced GPU beats forced software, and both beat VM
        // detection. With both variables set to "1", the result is false, meaning GPU rendering.
        if (!string.IsNullOrEmpty(forceGpu))
        {
            // Only "1" or "true" in any case counts. For example, "TRUE" forces GPU, while "yes"
            // or "0" are ignored and evaluation falls through to the next check.
            var forceGpuValue = forceGpu == "1" || forceGpu.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (forceGpuValue)
            {
                Log.Information("GPU rendering forced via PERCEPTRON_FORCE_GPU_RENDERING (VM memory leak possible)");
                // Returning here skips VM detection entirely, so no external commands are run.
                return false; // Disable software rendering
            }
        }

        // Environment variable to force software rendering (for testing)
        var forceSoftware = Environment.GetEnvironmentVariable("PERCEPTRON_FORCE_SOFTWARE_RENDERING");
        if (!string.IsNullOrEmpty(forceSoftware))
        {
            // Uses the same "1" or case-insensitive "true" rule as the GPU variable. Any other
            // non-empty value falls through to VM detection.
            var forceSoftwareValue = forceSoftware == "1" || forceSoftware.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (forceSoftwareValue)
            {
                Log.Information("Software rendering forced via PERCEPTRON_FORCE_SOFTWARE_RENDERING");
                return true;
            }
        }

        // Auto-detect VM on macOS - software rendering prevents GPU memory leak
        if (OperatingSystem.IsMacOS())
        {
            // Reached only when neither override applies. On macOS this runs external commands and
            // can add to start-up time.
            var inVm = IsRunningInVm();
            if (inVm)
            {
                Log.Information("VM detected on macOS - using Software rendering to prevent GPU memory leak");
                return true;
            }
        }

        // Non-macOS platforms with no overrides always end here. Main never applies this value
        // outside macOS, and only logs the mode name.
        return false;
    }

    /// <summary>
    /// Detect if running in a virtual machine on macOS
    /// Uses multiple detection methods: sysctl, ioreg, and hardware model
    /// </summary>
    private static bool IsRunningInVm()
    {
        // The three checks run from cheapest to most expensive, and the first match returns true.
        // If any command cannot be started, Process.Start throws and the catch reports a physical
        // machine, which is the result on systems without sysctl or ioreg.
        try
        {
            // Method 1: Check kern.hv_vmm_present - fastest check
            var sysctlOutput = RunCommand("sysctl", "-n kern.hv_vmm_present");
            // Output is trimmed because sysctl ends with a newline. An unknown key, with its
            // message on stderr that is not captured, yields an empty string and moves on to the
            // next check.
            if (sysctlOutput.Trim() == "1")
            {
                Log.Debug("VM detected via kern.hv_vmm_present (Apple Virtualization)");
                return true;
            }

            // Method 2: Check ioreg for hypervisor signatures (VMware, VirtualBox, Parallels, QEMU)
            var ioregOutput = RunCommand("ioreg", "-l").ToLowerInvariant();

            // The full I/O registry dump is lowercased, so these substring tests are
            // case-insensitive. One match anywhere in the dump is enough to report a VM.
            if (ioregOutput.Contains("vmware") ||
                ioregOutput.Contains("virtualbox") ||
                ioregOutput.Contains("parallels") ||
                ioregOutput.Contains("qemu") ||
                ioregOutput.Contains("utm") ||
                ioregOutput.Contains("apple virtualization"))
            {
                Log.Debug("VM detected via ioreg hypervisor signature");
                return true;
            }

            // Method 3: Check hardware model for virtual signatures
            var hwModel = RunCommand("sysctl", "-n hw.model").Trim().ToLowerInvariant();
            // hw.model is lowercased before matching, so a model string containing "Virtual" in
            // any capitalization matches.
            if (hwModel.Contains("virtual") || hwModel.Contains("vmware") || hwModel.Contains("parallels"))
            {
                Log.Debug("VM detected via hw.model: {Model}", hwModel);
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            // A detection failure is treated as "not a VM", so software rendering is then used
            // only when forced by the environment variable.
            Log.Warning(ex, "Failed to detect VM environment - assuming physical machine");
            return false;
        }
    }

    /// <summary>
    /// Run a shell command and return its output
    /// </summary>
    private static string RunCommand(string command, string arguments)
    {
        // UseShellExecute has to be false for stdout redirection to work. The command runs
        // directly, without a shell, so Arguments is split by the process APIs rather than by
        // shell rules.
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = command,
            Arguments = arguments,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        process.Start();
        // Standard output is read to the end before waiting, so the child cannot block on a full
        // pipe. ReadToEnd returns once the child closes its output.
        var output = process.StandardOutput.ReadToEnd();
        // The wait is capped at one second and its boolean result is not checked, so this method
        // returns whatever output was read either way.
        process.WaitForExit(1000);
        return output;
    }

    /// <summary>
    /// Get the render mode that will be selected (for diagnostic logging)
    /// </summary>
    private static string GetSelectedRenderMode()
    {
        // Mirrors the platform split in BuildAvaloniaApp, which applies rendering options only on
        // macOS, so every other OS reports the backend's own default.
        if (!OperatingSystem.IsMacOS())
        {
            return "Platform-Default";
        }

        return ShouldUseSoftwareRendering() ? "Software" : "OpenGL/Metal";
    }
}
