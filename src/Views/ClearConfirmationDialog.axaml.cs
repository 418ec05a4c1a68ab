/*
 * Avalonia window whose two button handlers set Confirmed and then close it, so a caller reads
 * Confirmed after closing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Perceptron.Views;

public partial class ClearConfirmationDialog : Window
{
	/// <summary>
	/// Stays false when the window closes without either button being clicked.
	/// </summary>
	public bool Confirmed { get; private set; }

	public ClearConfirmationDialog()
	{
		InitializeComponent();
	}

	private void OnCancelClick(object sender, RoutedEventArgs e)
	{
		Confirmed = false;
		Close();
	}

	private void OnClearClick(object sender, RoutedEventArgs e)
	{
		Confirmed = true;
		Close();
	}
}
