using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// A macro event as the editor shows it.
/// </summary>
public sealed class RecordedStepViewModel : ObservableObject
{
    /// <summary>True for a key event, false for a mouse button event.</summary>
    public required bool IsKeyboard { get; init; }

    /// <summary>Key or button name, for display — e.g. “a”, “MouseLeft”, “PAUSE”.</summary>
    public required string Label { get; init; }

    /// <summary>The event's HID key code, saved with the macro.</summary>
    public byte KeyCode { get; init; }

    /// <summary>Measured gap since the previous event, ms.</summary>
    public required int DelayMs { get; init; }

    /// <summary>True for a press, false for a release.</summary>
    public required bool IsPress { get; init; }

    /// <summary>
    /// 1-based repetition this event belongs to.
    /// </summary>
    public required int Iteration { get; init; }

    /// <summary>Removes this event from the list being edited.</summary>
    public required IRelayCommand<RecordedStepViewModel> RemoveCommand { get; init; }

    /// <summary>
    /// Both labels read init-only values, so they never change and need no notification. DelayMs
    /// 120 gives "120 ms", and Iteration 3 gives "3.".
    /// </summary>
    public string DelayLabel => $"{DelayMs} ms";
    public string IterationLabel => $"{Iteration}.";
}

/// <summary>
/// One choice the button assignment panel offers for a mouse button: a device
/// action on that button, or a saved macro.
/// </summary>
public sealed class ButtonActionOptionViewModel : ObservableObject
{
    private string _label = string.Empty;
    private bool _isSelected;
    /// <summary>
    /// Options start visible, so they show until something sets this false.
    /// </summary>
    private bool _isVisible = true;

    /// <summary>
    /// Localization key for <see cref="Label"/>.
    /// </summary>
    public string? LabelKey { get; init; }

    /// <summary>
    /// The group this option sits under.
    /// </summary>
    public required string GroupName { get; init; }

    /// <summary>
    /// Unlike the init-only members, Label is settable and notifies, so the shown text can be
    /// replaced after creation while LabelKey stays fixed.
    /// </summary>
    public required string Label
    {
        get => _label;
        set => SetProperty(ref _label, value);
    }

    /// <summary>
    /// The device action this option stands for.
    /// </summary>
    public MouseButtonAction Action { get; init; }

    /// <summary>Set when this option is a saved macro rather than a device action.</summary>
    public MacroViewModel? Macro { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public required IRelayCommand<ButtonActionOptionViewModel> SelectCommand { get; init; }
}

/// <summary>
/// A titled section in the button assignment panel, holding its options and its
/// own expanded state.
/// </summary>
public sealed class ButtonActionGroupViewModel : ObservableObject
{
    private string _title = string.Empty;
    /// <summary>
    /// Groups start collapsed until IsExpanded is set.
    /// </summary>
    private bool _isExpanded;
    private bool _isVisible = true;

    /// <summary>Localization key for <see cref="Title"/>.</summary>
    public string? TitleKey { get; init; }

    public required string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public ObservableCollection<ButtonActionOptionViewModel> Options { get; } = [];

    /// <summary>
    /// Marks the given option as selected and every other option in the group as not,
    /// comparing by identity.
    /// </summary>
    public void SelectOption(ButtonActionOptionViewModel? selected)
    {
        foreach (var option in Options)
        {
            // Matching is by reference, so an equal-looking option is never selected by mistake.
            // Null, or an option from another group, clears every selection here. Other groups are
            // left untouched.
            option.IsSelected = ReferenceEquals(option, selected);
        }
    }
}
