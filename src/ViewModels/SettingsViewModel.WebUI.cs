/*
 * Firewall connection settings for the settings screen. Form fields bind to the properties here;
 * they are saved as one stored settings record plus separate credentials, and loaded back at
 * start-up. Save and test both go through SaveFirewallSettingsInternalAsync. It writes the record,
 * keeps its id in _currentFirewallId so later saves update the same record, and then writes the
 * credentials. After a load or a save the password field holds a fixed placeholder instead of the
 * password, and the save path treats that placeholder as "no new password". Service calls use
 * ConfigureAwait(false), so later property changes are marshalled back to the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Perceptron.Models.Firewall;
using Perceptron.Services.Firewall;
using Perceptron.Services.Data;

namespace Perceptron.ViewModels
{
    public partial class SettingsViewModel
    {
        /// <summary>
        /// Cast straight to FirewallType on save and back to int on load, so the list positions in
        /// the view must match the enum's numeric values.
        /// </summary>
        [ObservableProperty]
        private int _firewallTypeIndex;

        /// <summary>
        /// FirewallFullUrl is computed from this field, so its change is raised together with this
        /// one.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FirewallFullUrl))]
        private string _firewallIpAddress = ""; // Only IP or hostname, no protocol

        /// <summary>
        /// Filled by LoadDetectedFirewallsAsync, which clears and refills this same instance so
        /// existing bindings keep seeing it.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _detectedFirewalls = new();

        // Computed property for full URL
        public string FirewallFullUrl =>
            string.IsNullOrEmpty(FirewallIpAddress) ? "" :
            "https://" + FirewallIpAddress.Replace("https://", "").Replace("http://", "").TrimEnd('/');

        [ObservableProperty]
        private string _firewallUsername = "";

        [ObservableProperty]
        private string _firewallPassword = "";

        [ObservableProperty]
        private bool _firewallVerifySsl;

        [ObservableProperty]
        private string _firewallConnectionStatus = "";

        [ObservableProperty]
        private bool _isTestingFirewallConnection;

        [ObservableProperty]
        private bool _isSavingFirewallSettings;

        /// <summary>
        /// Id of the stored record being edited. 0 means no record is held yet, so the next save
        /// creates one.
        /// </summary>
        private int _currentFirewallId;

        /// <summary>
        /// Opens a fixed setup-guide web page through the shell, so the system's default handler
        /// shows it. A launch failure is only logged as a warning.
        /// </summary>
        [RelayCommand]
        private void OpenSonicWallSetupGuide()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.sonicwall.com/support/knowledge-base/enable-sonicos-api-in-gen7-and-gen6-firewall-ui/kA1VN0000000NhR0AU",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to open SonicWall setup guide URL");
            }
        }

        [RelayCommand]
        private async Task TestFirewallConnectionAsync()
        {
            // Re-entry guard. The flag is set before the first await, while still on the calling
            // thread, so a second click during a test returns at once.
            if (IsTestingFirewallConnection) return;

            IsTestingFirewallConnection = true;
            FirewallConnectionStatus = "Testing connection...";

            try
            {
                // Save settings first
                await SaveFirewallSettingsInternalAsync().ConfigureAwait(false);

                // ConnectAsync takes no settings from this method; the save above has already
                // completed when it is called.
                var (success, error) = await _firewallManager.ConnectAsync().ConfigureAwait(false);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    FirewallConnectionStatus = success ? "Connection successful!" : $"Failed: {error}";
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to test firewall connection");
                // Post queues the change without waiting. The finally block posts its flag reset
                // afterwards, so the UI thread receives the status first and the flag second.
                Dispatcher.UIThread.Post(() => FirewallConnectionStatus = $"Error: {ex.Message}");
            }
            finally
            {
                Dispatcher.UIThread.Post(() => IsTestingFirewallConnection = false);
            }
        }

        [RelayCommand]
        private async Task SaveFirewallSettingsAsync()
        {
            // Same guard pattern as the test command. Both commands write
            // FirewallConnectionStatus.
            if (IsSavingFirewallSettings) return;

            IsSavingFirewallSettings = true;
            FirewallConnectionStatus = "Saving...";

            try
            {
                await SaveFirewallSettingsInternalAsync().ConfigureAwait(false);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Masking the typed password makes the next save or test skip rewriting the
                    // credentials. For example, type "abc" and save: the credentials are stored
                    // and the field becomes the placeholder. Save again: only the username branch
                    // runs.
                    if (!string.IsNullOrEmpty(FirewallPassword) && FirewallPassword != "********")
                    {
                        FirewallPassword = "********";
                    }
                    FirewallConnectionStatus = "Settings saved";
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save firewall settings");
                Dispatcher.UIThread.Post(() => FirewallConnectionStatus = $"Error: {ex.Message}");
            }
            finally
            {
                Dispatcher.UIThread.Post(() => IsSavingFirewallSettings = false);
            }
        }

        private async Task SaveFirewallSettingsInternalAsync()
        {
            // Only a positive id is looked up. If no id is held or the lookup returns null, a new
            // record named "Default" is created.
            var settings = _currentFirewallId > 0
                ? await _firewallSettingsService.GetByIdAsync(_currentFirewallId).ConfigureAwait(false)
                : null;

            settings ??= new FirewallSettings { Name = "Default" };

            settings.IsEnabled = IsFirewallEnabled;
            settings.FirewallType = (FirewallType)FirewallTypeIndex;
            settings.BaseUrl = string.IsNullOrEmpty(FirewallIpAddress) ? "" :
                               "https://" + FirewallIpAddress.Replace("https://", "").Replace("http://", "").TrimEnd('/');
            settings.VerifySsl = FirewallVerifySsl;
            // The timeout is fixed here; no form field sets it.
            settings.TimeoutSeconds = 30;

            var savedSettings = await _firewallSettingsService.SaveAsync(settings).ConfigureAwait(false);
            // The id returned by the save is kept, so the credential calls below and later saves
            // target this record.
            _currentFirewallId = savedSettings.Id;

            // Save credentials if a new password was entered (not the placeholder)
            if (!string.IsNullOrEmpty(FirewallPassword) && FirewallPassword != "********")
            {
                await _firewallSettingsService.SaveCredentialsAsync(savedSettings.Id, FirewallUsername, FirewallPassword).ConfigureAwait(false);
            }
            else if (!string.IsNullOrEmpty(FirewallUsername))
            {
                // Update username only, keep existing password
                var (_, existingPassword) = await _firewallSettingsService.GetCredentialsAsync(savedSettings.Id).ConfigureAwait(false);
                // If no password is stored yet, a username entered alone is not saved.
                if (existingPassword != null)
                {
                    await _firewallSettingsService.SaveCredentialsAsync(savedSettings.Id, FirewallUsername, existingPassword).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Reads the primary record and its credentials off the UI thread, then assigns every form
        /// field in one UI-thread call. With no record, each field is reset to its empty or false
        /// default. A failure is only logged and leaves the fields unchanged.
        /// </summary>
        private async Task LoadFirewallSettingsAsync()
        {
            try
            {
                var settings = await _firewallSettingsService.GetPrimaryAsync().ConfigureAwait(false);

                // Credentials are keyed by firewall ID; without settings there is nothing to load.
                var username = "";
                var password = "";
                if (settings != null)
                {
                    var (loadedUsername, loadedPassword) = await _firewallSettingsService.GetCredentialsAsync(settings.Id).ConfigureAwait(false);
                    username = loadedUsername ?? "";
                    // Only the placeholder, never the loaded password, is put into the bindable
                    // property, and only when a password exists.
                    password = !string.IsNullOrEmpty(loadedPassword) ? "********" : "";
                }

                var url = settings?.BaseUrl ?? "";
                // Strips the scheme and trailing slashes so the field shows the bare host,
                // reversing the normalisation done on save.
                var ipAddress = url.Replace("https://", "").Replace("http://", "").TrimEnd('/');

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Set on the UI thread together with the fields, so the id and the form
                    // describe the same record.
                    _currentFirewallId = settings?.Id ?? 0;
                    IsFirewallEnabled = settings?.IsEnabled == true;
                    FirewallTypeIndex = settings != null ? (int)settings.FirewallType : 0;
                    FirewallIpAddress = ipAddress;
                    FirewallUsername = username;
                    FirewallPassword = password;
                    FirewallVerifySsl = settings?.VerifySsl == true;
                    FirewallConnectionStatus = settings?.IsEnabled == true ? "Configured" : "";
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load firewall settings");
            }
        }

        private async Task LoadDetectedFirewallsAsync()
        {
            try
            {
                var devices = await _deviceRepository.GetAllDevicesAsync().ConfigureAwait(false);
                var firewalls = devices
                    .Where(d => !string.IsNullOrEmpty(d.Vendor) && d.Vendor.Contains("SonicWall", StringComparison.OrdinalIgnoreCase))
                    .Select(d => d.IpAddress)
                    .Where(ip => !string.IsNullOrEmpty(ip))
                    .Distinct()
                    .OrderBy(ip => ip)
                    .ToList();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    DetectedFirewalls.Clear();
                    foreach (var firewall in firewalls)
                    {
                        DetectedFirewalls.Add(firewall);
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load detected firewalls");
            }
        }
    }
}
