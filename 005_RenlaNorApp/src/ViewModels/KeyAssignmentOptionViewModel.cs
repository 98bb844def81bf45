using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// Represents one selectable option that an input slot can be assigned to:
/// a keyboard key, a mouse button, a macro or another special entry.
/// </summary>
public sealed class KeyAssignmentOptionViewModel : ObservableObject
{
    /// <summary>
    /// Written only through SetProperty in the setters below, so every change is announced to
    /// bindings.
    /// </summary>
    private bool _isSelected;
    private bool _isMacroBindingHighlighted;
    /// <summary>
    /// The two highlight flags and IsSelected are independent, and setting one never changes the
    /// others.
    /// </summary>
    private bool _isExtendedKeyHighlighted;

    /// <summary>
    /// The device key name that identifies this option.
    /// </summary>
    public required string DevKeyName { get; init; }

    /// <summary>
    /// Required and init-only, so every option gets a label that stays fixed after construction.
    /// </summary>
    public required string KeyLabel { get; init; }

    /// <summary>
    /// The group header this option is rendered under, or null when it has none.
    /// </summary>
    public string? Category { get; init; }

    /// <summary>
    /// The matrix index of this entry.
    /// </summary>
    public byte MatrixIndex { get; set; }

    /// <summary>
    /// The matrix index carried by the catalog's assignment for this entry.
    /// </summary>
    public byte CatalogMatrixIndex { get; init; }

    /// <summary>
    /// The assignment type byte for this binding. Defaults to the key
    /// assignment type (0x10), which is right for keys and mouse buttons.
    /// </summary>
    public byte TypeByte { get; init; } = 0x10;

    /// <summary>
    /// The bit the device reports for this mouse button while held. 0 for
    /// keyboard keys and the non-physical entries.
    /// </summary>
    public byte Bitmask { get; init; }

    /// <summary>
    /// The scan code the device reports while this keyboard key is held. 0
    /// for mouse buttons and the non-physical entries.
    /// </summary>
    public byte ScanCode { get; init; }

    /// <summary>
    /// The macro id, set only for Macro entries.
    /// </summary>
    public int? MacroId { get; init; }

    /// <summary>
    /// Physical-layout horizontal position of the key's top-left.
    /// </summary>
    public double CanvasX { get; init; }

    /// <summary>
    /// Physical-layout vertical position; see CanvasX.
    /// </summary>
    public double CanvasY { get; init; }

    /// <summary>
    /// Keycap width in pixels.
    /// </summary>
    public double PixelWidth { get; init; }

    /// <summary>
    /// Keycap height in pixels.
    /// </summary>
    public double PixelHeight { get; init; }

    /// <summary>
    /// Whether this option is the current choice. Nothing here clears other options, so keeping a
    /// single selection is up to the caller.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        // SetProperty raises PropertyChanged only when the value actually changes, so setting the
        // same state again has no effect on bindings.
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// True while the option is highlighted as part of a running macro binding.
    /// </summary>
    public bool IsMacroBindingHighlighted
    {
        get => _isMacroBindingHighlighted;
        set => SetProperty(ref _isMacroBindingHighlighted, value);
    }

    /// <summary>
    /// True while the option's key is reported as held on the device.
    /// </summary>
    public bool IsExtendedKeyHighlighted
    {
        get => _isExtendedKeyHighlighted;
        set => SetProperty(ref _isExtendedKeyHighlighted, value);
    }

    /// <summary>
    /// Command that selects this option when its keycap is tapped.
    /// Null when no screen has subscribed.
    /// </summary>
    public IRelayCommand<KeyAssignmentOptionViewModel>? SelectCommand { get; init; }
}
