/*
 * Code-behind for a dialog that reads its state from the view model in DataContext, sends button
 * clicks and double-taps to that view model's commands, and closes once the view model reports
 * Confirmed.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Perceptron.Models.Documentation;
using Perceptron.ViewModels;

namespace Perceptron.Views;

public partial class SheetBrowserDialog : Window
{
   private SheetBrowserDialogViewModel? ViewModel => DataContext as SheetBrowserDialogViewModel;


   public DriveFileInfo?      SelectedSpreadsheet => ViewModel?.SelectedSpreadsheet;
   /// <summary>
   /// Reads false when no view model is attached.
   /// </summary>
   public bool                Confirmed           => ViewModel?.Confirmed ?? false;


   public SheetBrowserDialog()
   {
      InitializeComponent();
   }


   public async Task InitializeAsync()
   {
      if (ViewModel != null)
         await ViewModel.InitializeAsync();
   }


   private void OnListDoubleTapped(object? sender, TappedEventArgs e)
   {
      var f = ViewModel?.SelectedFile;
      if (f != null)
      {
         ViewModel!.ItemDoubleClickedCommand.Execute(f);
         // Closes only for a confirmed spreadsheet; other items leave the dialog open.
         if (f.IsSpreadsheet && ViewModel.Confirmed)
            Close();
      }
   }


   private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
   {
      ViewModel?.CancelCommand.Execute(null);
      Close();
   }


   private void OnSelectClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
   {
      ViewModel?.SelectSheetCommand.Execute(null);
      // Stays open if the select command leaves Confirmed false.
      if (ViewModel?.Confirmed == true) Close();
   }
}
