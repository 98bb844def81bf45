using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenlaNor.App.Models;
using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// A saved macro as the UI sees it. Wraps a MacroRecord and exposes the selection
/// state plus the commands the row UI needs.
/// </summary>
public sealed class MacroViewModel : ObservableObject
{
    private const int MaxDisplayNameChars = 21;

    private string _name = string.Empty;
    private bool _isSelected;
    private bool _isInspected;

    public int Id { get; set; }

    public required string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value))
            {
                // DisplayName is derived from Name and has no setter, so its change must be raised
                // here or the bound label goes stale.
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    /// <summary>
    /// Names up to 21 chars show unchanged. A 30-char name shows its first 21 chars, with trailing
    /// spaces trimmed, plus "...", so at most 24 chars.
    /// </summary>
    public string DisplayName => Name.Length <= MaxDisplayNameChars
        ? Name
        : Name[..MaxDisplayNameChars].TrimEnd() + "...";

    /// <summary>
    /// The events of the saved macro.
    /// </summary>
    public IReadOnlyList<MacroEventRecord> Events { get; init; } = [];

    /// <summary>Saved repeat count; zero or less counts as one.</summary>
    public int Repetitions { get; init; }

    /// <summary>
    /// Whether the recorder captured the real gap between each event.
    /// </summary>
    public bool AutoRecordDelays { get; init; }

    /// <summary>True for a play-until-released macro.</summary>
    public bool RepeatUntilReleased { get; init; }

    public MacroRepeatMode Mode => RepeatUntilReleased
        ? MacroRepeatMode.UntilReleased
        : MacroRepeatMode.Continuous;

    /// <summary>
    /// The saved repetition count, always ≥ 1.
    /// </summary>
    public int RepeatCount => Repetitions > 0 ? Repetitions : 1;

    /// <summary>Whether this macro's row is highlighted as the dropdown selection.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Whether this macro is the macro-view selection — the single item whose event
    /// list is shown in the rows panel.
    /// </summary>
    public bool IsInspected
    {
        get => _isInspected;
        set => SetProperty(ref _isInspected, value);
    }

    private bool _isVisible = true;

    /// <summary>
    /// Whether this macro's row shows in the list — false when the search text
    /// doesn't match its name.
    /// </summary>
    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    /// <summary>Commands bound to the row's inline action buttons.</summary>
    public IRelayCommand<MacroViewModel>? EditCommand { get; set; }
    public IRelayCommand<MacroViewModel>? RemoveCommand { get; set; }
    public IRelayCommand<MacroViewModel>? AssignCommand { get; set; }
    public IRelayCommand<MacroViewModel>? InspectCommand { get; set; }

    /// <summary>
    /// RepeatCount is used rather than raw Repetitions, so a saved zero or negative count is
    /// written back as 1. Events go into a new list rather than sharing this one.
    /// </summary>
    public MacroRecord ToRecord() => new()
    {
        Id = Id,
        Name = Name,
        RepeatCount = RepeatCount,
        Mode = Mode,
        Events = [.. Events],
    };

    /// <summary>
    /// Any mode other than UntilReleased maps to Continuous.
    /// </summary>
    public static MacroViewModel FromRecord(MacroRecord record) => new()
    {
        Id = record.Id,
        Name = record.Name,
        Repetitions = record.RepeatCount,
        RepeatUntilReleased = record.Mode == MacroRepeatMode.UntilReleased,
        Events = [.. record.Events],
    };
}
