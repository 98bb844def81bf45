using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace RenlaNor.App.Controls;

/// <summary>
/// A clickable frame around an icon: runs ButtonCommand on a left-button release inside it.
/// </summary>
public class SvgImageButton : ContentControl
{
    public static readonly StyledProperty<ICommand?> ButtonCommandProperty =
        AvaloniaProperty.Register<SvgImageButton, ICommand?>(nameof(ButtonCommand));

    public SvgImageButton()
    {
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public ICommand? ButtonCommand
    {
        get => GetValue(ButtonCommandProperty);
        set => SetValue(ButtonCommandProperty, value);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (e.InitialPressMouseButton != MouseButton.Left || !new Rect(Bounds.Size).Contains(e.GetPosition(this)))
            return;

        if (ButtonCommand?.CanExecute(null) == true)
        {
            ButtonCommand.Execute(null);
            e.Handled = true;
        }
    }
}
