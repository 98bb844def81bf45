/*
 * Describes one saved extended key as an immutable display row. Labels, badges and the delete
 * command are set once at construction. The Has flags tell the view which optional parts to show.
 * BadgeBrushFor maps a mode code to one of four badge colours.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Input;
using RenlaNor.App.Models;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// One persisted extended key in the device details settings screen.
/// </summary>
public sealed class ExtendedKeyRowViewModel
{
    /// <summary>
    /// These mode codes are matched in BadgeBrushFor.
    /// </summary>
    private const int ModTapMode = 129;
    private const int ToggleMode = 130;
    private const int SocdMode = 131;

    public required ExtendedKeyRecord Record { get; init; }
    public required string Key1Label { get; init; }
    public string? Key2Label { get; init; }
    /// <summary>
    /// Only null hides the second key, so an empty label still counts as present, unlike
    /// ParameterText and the key badges, which also treat empty as absent.
    /// </summary>
    public bool HasKey2 => Key2Label is not null;
    public required string BadgeText { get; init; }
    public required IBrush BadgeBrush { get; init; }
    public string? ParameterText { get; init; }
    public bool HasParameterText => !string.IsNullOrEmpty(ParameterText);
    public string? Key1BadgeText { get; init; }
    public string? Key2BadgeText { get; init; }
    public bool HasKey1Badge => !string.IsNullOrEmpty(Key1BadgeText);
    public bool HasKey2Badge => !string.IsNullOrEmpty(Key2BadgeText);
    public string? HoldLabel { get; init; }
    public string? TapLabel { get; init; }
    public bool HasHoldLabel => HoldLabel is not null;
    public bool HasTapLabel => TapLabel is not null;
    public IRelayCommand<ExtendedKeyRowViewModel>? DeleteCommand { get; init; }

    public const string RapidSnapBadgeHex = "#00CE4F";
    public const string SocdBadgeHex = "#F5C542";
    public const string ModTapBadgeHex = "#FF383C";
    public const string ToggleBadgeHex = "#3B9EFF";

    /// <summary>
    /// Modes other than the three listed fall back to the RapidSnap colour, and a new brush is
    /// built on each call.
    /// </summary>
    public static IBrush BadgeBrushFor(int mode) => new ImmutableSolidColorBrush(
        Color.Parse(mode switch
        {
            SocdMode => SocdBadgeHex,
            ModTapMode => ModTapBadgeHex,
            ToggleMode => ToggleBadgeHex,
            _ => RapidSnapBadgeHex,
        }));
}
