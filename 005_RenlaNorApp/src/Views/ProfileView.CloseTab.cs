/*
 * Builds a close tab in code: a 42 by 86 canvas holding a transparent background shape and an X
 * icon, each registered by name in the caller's name scope so it can be looked up later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace RenlaNor.App.Views;

public partial class ProfileView : UserControl
{
    private static Control BuildCloseTab(INameScope nameScope)
    {
        var canvas = new Canvas
        {
            Width = 42d,
            Height = 86d
        };

        // Fill is fully transparent rather than null, so the shape still takes pointer hits; its
        // outline drops from x 6 to y 50, then slants to the bottom-right corner.
        var background = new Path
        {
            Name = "PART_Bg",
            Fill = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Data = Geometry.Parse("M6 0L6 50L42 86L42 0Z")
        };
        canvas.Children.Add(background);
        nameScope.Register("PART_Bg", background);

        // The X spans 17 to 31 on both axes, centred on point 24,24.
        var icon = new Path
        {
            Name = "PART_Icon",
            Fill = new ImmutableSolidColorBrush(0xB2BEBCEAu),
            Data = Geometry.Parse("M18.4 31L17 29.6L22.6 24L17 18.4L18.4 17L24 22.6L29.6 17L31 18.4L25.4 24L31 29.6L29.6 31L24 25.4L18.4 31Z")
        };
        canvas.Children.Add(icon);
        nameScope.Register("PART_Icon", icon);

        return canvas;
    }
}
