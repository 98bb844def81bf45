/*
 * Holds one preset entry as the view shows it. It tracks the name, description and flags for
 * selection, save target, default status and an open kebab menu, and each setter raises change
 * notification. A generated command flips the menu flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.App.ViewModels;

public sealed partial class PresetViewModel : ObservableObject
{
    private string _name = string.Empty;
    private string _description = string.Empty;
    private bool _isSelected;
    private bool _isSaveTarget;
    private bool _isDefault;
    private bool _isKebabMenuOpen;

    /// <summary>
    /// Id is a plain property and raises no change notification.
    /// </summary>
    public int Id { get; set; }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsSaveTarget
    {
        get => _isSaveTarget;
        set => SetProperty(ref _isSaveTarget, value);
    }

    public bool IsDefault
    {
        get => _isDefault;
        set => SetProperty(ref _isDefault, value);
    }

    public bool IsKebabMenuOpen
    {
        get => _isKebabMenuOpen;
        set => SetProperty(ref _isKebabMenuOpen, value);
    }

    /// <summary>
    /// The RelayCommand attribute generates ToggleKebabMenuCommand from this method.
    /// </summary>
    [RelayCommand]
    private void ToggleKebabMenu() => IsKebabMenuOpen = !IsKebabMenuOpen;
}
