using CommunityToolkit.Mvvm.ComponentModel;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// Base of the App's view models: property-change notification through SetProperty and
/// OnPropertyChanged.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
