/*
 * Describes one SOCD priority choice (mutual cancel, absolute for a key, or last input) with
 * localized label and tooltip. Selecting it reports the option to its owner through a callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenlaNor.App.ViewModels;

public sealed class SocdPriorityOptionViewModel(int priority, Action<SocdPriorityOptionViewModel> onSelected) : ObservableObject
{
    private readonly Action<SocdPriorityOptionViewModel> _onSelected = onSelected;
    private bool _isSelected;
    private string? _keyLabel;

    public int Priority { get; } = priority;
    public bool IsAbsolute => Models.SocdPriority.IsAbsolute(Priority);
    /// <summary>
    /// Key1 and Key2 share one label; any priority other than those three falls back to last input.
    /// </summary>
    public string Label => Priority switch
    {
        Models.SocdPriority.MutualCancel => LocalizationManager.GetString("ExtendedKeys_Socd_MutualCancel"),
        Models.SocdPriority.Key1 or Models.SocdPriority.Key2 => LocalizationManager.GetString("ExtendedKeys_Socd_Absolute"),
        _ => LocalizationManager.GetString("ExtendedKeys_Socd_LastInput"),
    };
    /// <summary>
    /// The absolute tooltip puts KeyLabel into a localized format string.
    /// </summary>
    public string Tooltip => Priority switch
    {
        Models.SocdPriority.MutualCancel => LocalizationManager.GetString("ExtendedKeys_Socd_MutualCancel_Tip"),
        Models.SocdPriority.Key1 or Models.SocdPriority.Key2 => string.Format(LocalizationManager.GetString("ExtendedKeys_Socd_Absolute_Tip_Format"), KeyLabel),
        _ => LocalizationManager.GetString("ExtendedKeys_Socd_LastInput_Tip"),
    };
    public string? KeyLabel
    {
        get => _keyLabel;
        set
        {
            // The tooltip and HasKeyLabel depend on the label, so both are raised after it
            // changes.
            if (SetProperty(ref _keyLabel, value))
            {
                OnPropertyChanged(nameof(HasKeyLabel));
                OnPropertyChanged(nameof(Tooltip));
            }
        }
    }
    public bool HasKeyLabel => _keyLabel is not null;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The callback runs only on a change to true; deselecting, or setting true again, does
            // not call it.
            if (SetProperty(ref _isSelected, value) && value)
                _onSelected(this);
        }
    }
    /// <summary>
    /// Raises notices for both text properties so bindings read the localized strings again.
    /// </summary>
    public void RefreshText()
    {
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Tooltip));
    }
}
