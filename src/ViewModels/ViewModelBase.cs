using CommunityToolkit.Mvvm.ComponentModel;

namespace Perceptron.ViewModels;

/// <summary>
/// Base class for all view models providing common MVVM functionality.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
