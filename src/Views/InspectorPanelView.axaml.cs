/*
 * Code-behind for the inspector panel that copies the view model's formatted raw data to the
 * clipboard when clicked.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Perceptron.Helpers;
using Perceptron.Services;
using Perceptron.ViewModels;

namespace Perceptron.Views;

public partial class InspectorPanelView : UserControl
{
    public InspectorPanelView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Копирует сырые данные устройства из текущей вкладки в буфер обмена.
    /// </summary>
    private async void OnCopyRawDataClick(object? sender, RoutedEventArgs e)
    {
        // If DataContext is null or another type, the click does nothing.
        if (DataContext is InspectorPanelViewModel viewModel)
        {
            // Null or empty text skips the clipboard call, leaving its previous contents
            // unchanged.
            if (!string.IsNullOrEmpty(viewModel.FormattedRawData))
            {
                await ClipboardHelper.SetTextAsync(viewModel.FormattedRawData);
            }
        }
    }
}
