using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace RenlaNor.Common.Layouts;

/// <summary>
/// Paints the whole window's background (the windows that use it are transparent and undecorated)
/// and shows LayoutContent over it.
/// </summary>
public class BackgroundLayoutView : FrameLayoutView
{
    public static readonly StyledProperty<object?> LayoutContentProperty =
        AvaloniaProperty.Register<BackgroundLayoutView, object?>(nameof(LayoutContent));

    public BackgroundLayoutView()
        : base(new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#1B1442"), 0),
                    new GradientStop(Color.Parse("#07050F"), 1)
                }
            },
            BorderBrush = new SolidColorBrush(Color.Parse("#6357FF")),
            BorderThickness = new Thickness(1)
        }, LayoutContentProperty)
    {
    }

    public object? LayoutContent
    {
        get => GetValue(LayoutContentProperty);
        set => SetValue(LayoutContentProperty, value);
    }
}
