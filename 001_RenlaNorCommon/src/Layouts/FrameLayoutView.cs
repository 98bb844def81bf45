using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;

namespace RenlaNor.Common.Layouts;

/// <summary>
/// Shows the value of one content property of the subclass inside the frame it is given.
/// </summary>
public abstract class FrameLayoutView : UserControl
{
    protected FrameLayoutView(Border frame, AvaloniaProperty contentProperty)
    {
        frame.Child = new ContentPresenter
        {
            [!ContentPresenter.ContentProperty] = this[!contentProperty]
        };
        Content = frame;
    }
}
