using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using RenlaNor.App.Converters;

namespace RenlaNor.App.Controls;

/// <summary>
/// A flat slider drawn as the App's others are (9 px track, 9x28 thumb). It shows Percent (0..100)
/// and, while pressed or dragged, raises FractionChanged with the pointer's place on the track
/// (0..1); releasing raises DragCompleted. The owner applies the fraction and binds Percent back.
/// </summary>
public class PercentSliderControl : Control
{
    private const double TrackHeight = 9;
    private const double ThumbHeight = 28;

    private static readonly IBrush TrackBrush = new SolidColorBrush(Color.Parse("#FF49475E"));
    private static readonly IBrush FillBrush = new SolidColorBrush(Color.Parse("#FF6357FF"));

    public static readonly StyledProperty<double> PercentProperty =
        AvaloniaProperty.Register<PercentSliderControl, double>(nameof(Percent));

    private bool _dragging;

    static PercentSliderControl()
    {
        AffectsRender<PercentSliderControl>(PercentProperty);
    }

    public PercentSliderControl()
    {
        Height = ThumbHeight;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public event EventHandler<double>? FractionChanged;

    public event EventHandler? DragCompleted;

    public double Percent
    {
        get => GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var top = (Bounds.Height - TrackHeight) / 2;
        context.FillRectangle(TrackBrush, new Rect(0, top, width, TrackHeight));
        var percent = Math.Clamp(Percent, 0, 100);
        context.FillRectangle(FillBrush, new Rect(0, top, width * percent / 100, TrackHeight));
        var thumbLeft = Math.Max(0, width - PercentageThumbMarginConverter.ThumbWidth) * percent / 100;
        context.FillRectangle(FillBrush, new Rect(thumbLeft, (Bounds.Height - ThumbHeight) / 2,
            PercentageThumbMarginConverter.ThumbWidth, ThumbHeight));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        _dragging = true;
        e.Pointer.Capture(this);
        RaiseFraction(e);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging)
            RaiseFraction(e);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_dragging)
            return;

        _dragging = false;
        e.Pointer.Capture(null);
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseFraction(PointerEventArgs e)
    {
        if (Bounds.Width <= 0)
            return;

        FractionChanged?.Invoke(this, Math.Clamp(e.GetPosition(this).X / Bounds.Width, 0, 1));
    }
}
