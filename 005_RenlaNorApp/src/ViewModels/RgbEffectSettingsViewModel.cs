/*
 * Holds the settings of one RGB lighting effect: the committed color and rainbow flag, brightness
 * and speed. It also holds a separate staged picker state of hex, hue, saturation and value. The
 * picker edits only the staged values; Apply copies them into the committed ones, and Cancel
 * resets them from the committed ones. The hue strip, the saturation/value plane and the hex text
 * are kept in agreement through RgbToHsv and HsvToHex. Selection and applied colors are reported
 * through callbacks given to the constructor.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenlaNor.App.ViewModels;

public class RgbEffectSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// The key is kept so RefreshDisplayName can look the name up again in the current language.
    /// </summary>
    private readonly string _displayNameKey;
    private string _displayName;

    // Preserve the declared capability so selection can re-enable brightness when supported.
    private readonly bool _declaredHasBrightness;
    private bool _hasBrightness;
    private bool _isSelected;
    private bool _isRainbow;
    private bool _pickerIsRainbow;
    private bool _isPickerOpen;
    /// <summary>
    /// Hue is stored apart from the hex color because a gray or black color carries no hue. Without
    /// it, moving to such a color would reset the hue strip.
    /// </summary>
    private double _pickerHueDegrees;
    private double _pickerHueNormalized;

    /// <summary>
    /// The committed and staged colors start out equal, and the constructor derives the picker's
    /// starting HSV from this value.
    /// </summary>
    private string _selectedHexColor = "#7620EE";
    private string _pickerHexColor = "#7620EE";
    private string _pickerHueColor = "#FF0000";
    private double _pickerSaturation = 1;
    private double _pickerValue = 1;
    private double _brightness = 60;
    private double _speed = 50;

    public string EffectKey { get; }
    public string DisplayName
    {
        get => _displayName;
        private set => SetProperty(ref _displayName, value);
    }

    public void RefreshDisplayName()
    {
        DisplayName = LocalizationManager.GetString(_displayNameKey);
    }
    /// <summary>
    /// Brightness can only be turned on if the effect declared it at construction; a declared false
    /// always stays false.
    /// </summary>
    internal void SetBrightnessSupported(bool supported)
    {
        HasBrightness = supported && _declaredHasBrightness;
    }
    public bool HasColorPicker { get; }
    public bool HasBrightness
    {
        get => _hasBrightness;
        private set
        {
            // Brightness is the only part of HasExpandableContent that can change after
            // construction, so only its setter raises that notice.
            if (SetProperty(ref _hasBrightness, value))
                OnPropertyChanged(nameof(HasExpandableContent));
        }
    }
    public bool HasSpeed { get; }
    public bool HasExpandableContent => HasColorPicker || HasBrightness || HasSpeed;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
    public IReadOnlyList<string> PresetColors { get; }

    public string SelectedHexColor
    {
        get => _selectedHexColor;
        set => SetProperty(ref _selectedHexColor, value);
    }

    /// <summary>
    /// Rainbow is offered only for the "Breathing" effect key.
    /// </summary>
    public bool SupportsRainbow => EffectKey == "Breathing";
    public bool IsRainbow
    {
        get => _isRainbow;
        set => SetProperty(ref _isRainbow, value);
    }

    public bool PickerIsRainbow
    {
        get => _pickerIsRainbow;
        private set
        {
            if (SetProperty(ref _pickerIsRainbow, value))
                OnPropertyChanged(nameof(PickerSelectedSwatch));
        }
    }

    /// <summary>
    /// Yields no hex while rainbow is staged; otherwise it yields the staged hex.
    /// </summary>
    public string PickerSelectedSwatch => _pickerIsRainbow ? string.Empty : _pickerHexColor;

    public bool IsPickerOpen
    {
        get => _isPickerOpen;
        set => SetProperty(ref _isPickerOpen, value);
    }
    public string PickerHexColor
    {
        get => _pickerHexColor;
        // Typed or bound hex values also move the hue strip and the plane.
        set => SetPickerHexColor(value, updateHue: true);
    }

    /// <summary>
    /// Used when the color came from the strip or the plane, whose hue is already set; parsing it
    /// back would bring back rounding error.
    /// </summary>
    internal void SetPickerHexColorFromPicker(string value)
    {
        SetPickerHexColor(value, updateHue: false);
    }

    /// <summary>
    /// Nothing happens when the value is unchanged. Any new color clears staged rainbow. The swatch
    /// notice is raised here as well, because the PickerIsRainbow setter raises it only when the
    /// flag changes.
    /// </summary>
    private void SetPickerHexColor(string value, bool updateHue)
    {
        if (SetProperty(ref _pickerHexColor, value, nameof(PickerHexColor)))
        {
            PickerIsRainbow = false;
            OnPropertyChanged(nameof(PickerSelectedSwatch));
            if (updateHue && TryParseHex(value, out var parsed))
            {
                var (h, s, v) = RgbToHsv(parsed.R, parsed.G, parsed.B);
                PickerSaturation = s;
                PickerValue = v;
                // Hue is left alone for grays. For example, "#808080" gives saturation 0 and value
                // near 0.502, and the strip keeps its last hue.
                if (s > 0.0001)
                    SetHueDegrees(h);
            }
        }
    }

    public double PickerHueNormalized
    {
        get => _pickerHueNormalized;
        set => SetProperty(ref _pickerHueNormalized, Math.Clamp(value, 0, 1));
    }
    public string PickerHueColor
    {
        get => _pickerHueColor;
        set
        {
            if (SetProperty(ref _pickerHueColor, value))
                OnPropertyChanged(nameof(PickerHueBrush));
        }
    }

    /// <summary>
    /// A new brush is built on every read from PickerHueColor. The PickerHueColor setter raises
    /// this notice so the brush is read again.
    /// </summary>
    public Avalonia.Media.IBrush PickerHueBrush => new Avalonia.Media.SolidColorBrush(
        Avalonia.Media.Color.Parse(PickerHueColor));

    /// <summary>
    /// Hue is clamped to 0..360. At 360 the strip sits at 1.0, and HsvToHex wraps it to 0, giving
    /// "#FF0000".
    /// </summary>
    internal void SetHueDegrees(double hue)
    {
        _pickerHueDegrees = Math.Clamp(hue, 0, 360);
        PickerHueNormalized = _pickerHueDegrees / 360;
        PickerHueColor = HsvToHex(_pickerHueDegrees, 1, 1);
    }

    internal double PickerHueDegrees => _pickerHueDegrees;
    public double PickerSaturation
    {
        get => _pickerSaturation;
        set => SetProperty(ref _pickerSaturation, Math.Clamp(value, 0, 1));
    }
    public double PickerValue
    {
        get => _pickerValue;
        set => SetProperty(ref _pickerValue, Math.Clamp(value, 0, 1));
    }
    public double Brightness
    {
        get => _brightness;
        set => SetProperty(ref _brightness, Math.Clamp(value, 0, 100));
    }

    public double Speed
    {
        get => _speed;
        set => SetProperty(ref _speed, Math.Clamp(value, 0, 100));
    }

    public CommunityToolkit.Mvvm.Input.IRelayCommand SelectCommand { get; }
    public CommunityToolkit.Mvvm.Input.IRelayCommand OpenPickerCommand { get; }
    public CommunityToolkit.Mvvm.Input.IRelayCommand CancelPickerCommand { get; }
    public CommunityToolkit.Mvvm.Input.IRelayCommand ApplyPickerCommand { get; }
    public CommunityToolkit.Mvvm.Input.IRelayCommand<string> SelectPresetColorCommand { get; }
    public CommunityToolkit.Mvvm.Input.IRelayCommand SelectGradientCommand { get; }

    public RgbEffectSettingsViewModel(
        string effectKey,
        string displayNameKey,
        bool hasColorPicker,
        bool hasBrightness,
        bool hasSpeed,
        Action<RgbEffectSettingsViewModel> selectEffect,
        IReadOnlyList<string>? presetColors = null,
        Action<RgbEffectSettingsViewModel>? onColorApplied = null)
    {
        EffectKey = effectKey;
        _displayNameKey = displayNameKey;
        // Fields are set directly so that no change notices fire during construction.
        _displayName = LocalizationManager.GetString(displayNameKey);
        HasColorPicker = hasColorPicker;
        _declaredHasBrightness = hasBrightness;
        _hasBrightness = hasBrightness;
        HasSpeed = hasSpeed;
        PresetColors = presetColors ?? DefaultPresetColors;
        _onColorApplied = onColorApplied;

        // For "#7620EE" this gives a hue near 265, a saturation near 0.866, a value near 0.933 and
        // a strip color of "#6A00FF".
        if (TryParseHex(_selectedHexColor, out var rgb))
        {
            var (h, s, v) = RgbToHsv(rgb.R, rgb.G, rgb.B);
            _pickerSaturation = s;
            _pickerValue = v;
            _pickerHueDegrees = h;
            _pickerHueNormalized = h / 360;
            _pickerHueColor = HsvToHex(h, 1, 1);
        }

        SelectCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => selectEffect(this));
        OpenPickerCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(OpenPickerImpl);
        CancelPickerCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(CancelPickerImpl);
        ApplyPickerCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(ApplyPickerImpl);
        SelectPresetColorCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<string>(SelectPresetColorImpl);
        SelectGradientCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => PickerIsRainbow = true);
    }

    /// <summary>
    /// Invoked only from ApplyPickerImpl, after the committed values are updated.
    /// </summary>
    private readonly Action<RgbEffectSettingsViewModel>? _onColorApplied;

    /// <summary>
    /// Used when the constructor gets no preset list.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultPresetColors =
    [
        "#FF0000", "#CC8800", "#00CC44", "#00CCFF", "#0033FF", "#8800FF", "#FFEE00"
    ];

    /// <summary>
    /// Fields are written directly and each notice is raised by hand, so no SetHueDegrees or
    /// SetPickerHexColor side effects run. If the committed color does not parse, the picker keeps
    /// its previous HSV.
    /// </summary>
    private void OpenPickerImpl()
    {
        if (TryParseHex(SelectedHexColor, out var rgb))
        {
            var (h, s, v) = RgbToHsv(rgb.R, rgb.G, rgb.B);
            _pickerSaturation = s;
            _pickerValue = v;
            _pickerHueDegrees = h;
            _pickerHueNormalized = h / 360;
            _pickerHueColor = HsvToHex(h, 1, 1);
            OnPropertyChanged(nameof(PickerSaturation));
            OnPropertyChanged(nameof(PickerValue));
            OnPropertyChanged(nameof(PickerHueNormalized));
            OnPropertyChanged(nameof(PickerHueColor));
            OnPropertyChanged(nameof(PickerHueBrush));
        }
        // SetProperty is used directly instead of the PickerHexColor setter, because that setter
        // would clear the rainbow flag before it is copied below.
        SetProperty(ref _pickerHexColor, SelectedHexColor, nameof(PickerHexColor));
        PickerIsRainbow = IsRainbow;
        OnPropertyChanged(nameof(PickerSelectedSwatch));
        IsPickerOpen = true;
    }

    private void CancelPickerImpl()
    {
        // The setter clears staged rainbow, so the committed rainbow flag must be restored after
        // it, not before.
        PickerHexColor = SelectedHexColor;
        PickerIsRainbow = IsRainbow;
        IsPickerOpen = false;
    }

    private void ApplyPickerImpl()
    {
        // The committed values are updated and the picker is closed before the callback runs, so
        // the callback sees the final state.
        SelectedHexColor = PickerHexColor;
        IsRainbow = PickerIsRainbow;
        IsPickerOpen = false;
        _onColorApplied?.Invoke(this);
    }

    private void SelectPresetColorImpl(string? colorHex)
    {
        // HSV is reseeded only when the preset parses; the hex is stored and rainbow cleared
        // either way.
        if (TryParseHex(colorHex, out var rgb))
        {
            var (h, s, v) = RgbToHsv(rgb.R, rgb.G, rgb.B);
            _pickerSaturation = s;
            _pickerValue = v;
            _pickerHueDegrees = h;
            _pickerHueNormalized = h / 360;
            _pickerHueColor = HsvToHex(h, 1, 1);
            OnPropertyChanged(nameof(PickerSaturation));
            OnPropertyChanged(nameof(PickerValue));
            OnPropertyChanged(nameof(PickerHueNormalized));
            OnPropertyChanged(nameof(PickerHueColor));
            OnPropertyChanged(nameof(PickerHueBrush));
        }
        SetProperty(ref _pickerHexColor, colorHex, nameof(PickerHexColor));
        PickerIsRainbow = false;
        OnPropertyChanged(nameof(PickerSelectedSwatch));
    }

    /// <summary>
    /// Saturation and value are kept while the hue moves. For example, x 0.5 gives hue 180, and at
    /// full saturation and value this is "#00FFFF".
    /// </summary>
    public void UpdateHueFromStripPosition(double normalizedX)
    {
        normalizedX = Math.Clamp(normalizedX, 0, 1);
        var hue = normalizedX * 360;
        _pickerHueDegrees = hue;
        PickerHueNormalized = normalizedX;
        PickerHueColor = HsvToHex(hue, 1, 1);
        SetPickerHexColorFromPicker(HsvToHex(hue, _pickerSaturation, _pickerValue));
    }

    /// <summary>
    /// X maps to saturation, and Y is inverted so the top edge is full brightness. At hue 0, (1, 0)
    /// gives "#FF0000" and any point with y 1 gives "#000000".
    /// </summary>
    public void UpdateColorFromPlanePosition(double normalizedX, double normalizedY)
    {
        normalizedX = Math.Clamp(normalizedX, 0, 1);
        normalizedY = Math.Clamp(normalizedY, 0, 1);
        PickerSaturation = normalizedX;
        PickerValue = 1 - normalizedY;
        SetPickerHexColorFromPicker(HsvToHex(_pickerHueDegrees, normalizedX, 1 - normalizedY));
    }

    /// <summary>
    /// Blank input and any exception from Color.Parse both return false with a default color.
    /// </summary>
    private static bool TryParseHex(string? text, out Avalonia.Media.Color color)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                color = default;
                return false;
            }
            color = Avalonia.Media.Color.Parse(text);
            return true;
        }
        catch
        {
            color = default;
            return false;
        }
    }
    private static string HsvToHex(double h, double s, double v)
    {
        // This wraps negative and oversized hues into 0..360; for example -30 becomes 330.
        h = (h % 360 + 360) % 360;
        s = Math.Clamp(s, 0, 1);
        v = Math.Clamp(v, 0, 1);
        var c = v * s;
        // For h 120 at full saturation and value, c is 1 and x is 0, so the 120..180 branch gives
        // "#00FF00".
        var x = c * (1 - Math.Abs((h / 60) % 2 - 1));
        var m = v - c;
        double r1, g1, b1;
        if (h < 60) { r1 = c; g1 = x; b1 = 0; }
        else if (h < 120) { r1 = x; g1 = c; b1 = 0; }
        else if (h < 180) { r1 = 0; g1 = c; b1 = x; }
        else if (h < 240) { r1 = 0; g1 = x; b1 = c; }
        else if (h < 300) { r1 = x; g1 = 0; b1 = c; }
        else { r1 = c; g1 = 0; b1 = x; }

        var r = (byte)Math.Round((r1 + m) * 255);
        var g = (byte)Math.Round((g1 + m) * 255);
        var b = (byte)Math.Round((b1 + m) * 255);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Returns hue in degrees 0..360 with saturation and value in 0..1. A gray gives hue 0 and
    /// saturation 0.
    /// </summary>
    private static (double h, double s, double v) RgbToHsv(byte rByte, byte gByte, byte bByte)
    {
        var r = rByte / 255.0;
        var g = gByte / 255.0;
        var b = bByte / 255.0;
        var maxC = Math.Max(r, Math.Max(g, b));
        var minC = Math.Min(r, Math.Min(g, b));
        var delta = maxC - minC;
        double h = 0;
        if (delta > 0)
        {
            // The epsilon test acts as an exact match, because maxC is one of r, g or b.
            if (Math.Abs(maxC - r) < double.Epsilon) h = 60 * (((g - b) / delta) % 6);
            else if (Math.Abs(maxC - g) < double.Epsilon) h = 60 * (((b - r) / delta) + 2);
            else h = 60 * (((r - g) / delta) + 4);
        }
        // When red is largest the modulo can go negative. For example, (255, 0, 128) gives about
        // -30.1, which becomes 329.9.
        if (h < 0) h += 360;
        var s = maxC <= 0 ? 0 : delta / maxC;
        return (h, s, maxC);
    }
}
