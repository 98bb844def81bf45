/*
 * Defines a user control whose icon, size, label, section and active flag are Avalonia styled
 * properties, so a parent view can bind or style each one. Each CLR property only wraps GetValue
 * and SetValue. Bindings and styles that target the registered property skip the wrapper, so logic
 * placed in a setter would not run for them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views.DeviceDetailsSections;

/// <summary>
/// Vertical nav link: SVG icon over label.
/// </summary>
public partial class NavSectionButton : UserControl
{
    public static readonly StyledProperty<string?> IconSourceProperty =
        AvaloniaProperty.Register<NavSectionButton, string?>(nameof(IconSource));

    public string? IconSource
    {
        get => GetValue(IconSourceProperty); set => SetValue(IconSourceProperty, value);
    }

    /// <summary>
    /// Defaults to 24, so an unset icon box is 24 by 24. Width and height are registered
    /// separately, so setting only one gives a non-square box.
    /// </summary>
    public static readonly StyledProperty<double> IconWidthProperty =
        AvaloniaProperty.Register<NavSectionButton, double>(
            nameof(IconWidth),
            defaultValue: 24d);

    public double IconWidth
    {
        get => GetValue(IconWidthProperty); set => SetValue(IconWidthProperty, value);
    }

    public static readonly StyledProperty<double> IconHeightProperty =
        AvaloniaProperty.Register<NavSectionButton, double>(
            nameof(IconHeight),
            defaultValue: 24d);

    public double IconHeight
    {
        get => GetValue(IconHeightProperty); set => SetValue(IconHeightProperty, value);
    }

    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<NavSectionButton, string?>(nameof(Label));

    public string? Label
    {
        get => GetValue(LabelProperty); set => SetValue(LabelProperty, value);
    }

    /// <summary>
    /// Defaults to NavSection.Presets, so a button with no Section set reports Presets rather than
    /// no section.
    /// </summary>
    public static readonly StyledProperty<NavSection> SectionProperty =
        AvaloniaProperty.Register<NavSectionButton, NavSection>(
            nameof(Section),
            defaultValue: NavSection.Presets);

    public NavSection Section
    {
        get => GetValue(SectionProperty); set => SetValue(SectionProperty, value);
    }

    /// <summary>
    /// Registered with no default value, so every button starts inactive (false).
    /// </summary>
    public static readonly StyledProperty<bool> IsActiveProperty =
        AvaloniaProperty.Register<NavSectionButton, bool>(nameof(IsActive));

    public bool IsActive
    {
        get => GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value);
    }

    public NavSectionButton() => InitializeComponent();
}
