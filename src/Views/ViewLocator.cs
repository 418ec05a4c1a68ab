using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Perceptron.ViewModels;

namespace Perceptron.Views;

/// <summary>
/// Finds the view of a view model by name: Perceptron.ViewModels.XViewModel shows
/// Perceptron.Views.XView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        var name = param.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View");
        var type = Type.GetType(name);
        return type != null
            ? (Control)Activator.CreateInstance(type)!
            : new TextBlock { Text = "Not found: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
