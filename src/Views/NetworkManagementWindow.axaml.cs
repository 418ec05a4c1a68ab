using System.Collections.Generic;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using Perceptron.Models;
using Perceptron.ViewModels;

namespace Perceptron.Views;

public partial class NetworkManagementWindow : Window
{
    /// <summary>
    /// Opens with no pre-scanned devices.
    /// </summary>
    public NetworkManagementWindow() : this(null)
    {
    }

    public NetworkManagementWindow(IReadOnlyList<Device>? devices)
    {
        InitializeComponent();

        // Get the ViewModel from DI and pass the devices if provided
        var viewModel = Program.Services?.GetService<NetworkManagementViewModel>();
        // Without a service provider or a registered view model, the window opens with no data
        // context.
        if (viewModel != null)
        {
            NetworkManagementContent.DataContext = viewModel;

            // Set the scanned devices (pre-scanned data)
            if (devices != null && devices.Count > 0)
            {
                // Devices are handed over before initialization runs; an empty list is skipped.
                viewModel.SetScannedDevices(devices);
            }

            // Initialize the view model to load subnet list
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                // Posted, so loading the subnet list starts only after the constructor has
                // returned.
                await viewModel.InitializeAsync();
            });
        }
    }
}
