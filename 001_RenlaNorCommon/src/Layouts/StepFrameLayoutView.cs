using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace RenlaNor.Common.Layouts;

/// <summary>
/// The frame around one wizard step: a bordered panel that fills its host and shows StepContent.
/// </summary>
public class StepFrameLayoutView : FrameLayoutView
{
    public static readonly StyledProperty<object?> StepContentProperty =
        AvaloniaProperty.Register<StepFrameLayoutView, object?>(nameof(StepContent));

    public StepFrameLayoutView()
        : base(new Border
        {
            Background = new SolidColorBrush(Color.Parse("#B30B0820")),
            BorderBrush = new SolidColorBrush(Color.Parse("#4D6357FF")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(40)
        }, StepContentProperty)
    {
    }

    public object? StepContent
    {
        get => GetValue(StepContentProperty);
        set => SetValue(StepContentProperty, value);
    }
}
