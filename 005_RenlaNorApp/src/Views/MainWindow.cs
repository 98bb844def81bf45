/*
 * Builds a 42 by 86 close-tab canvas holding a transparent background shape and an X icon. Both
 * paths are registered in a name scope attached to the canvas, so each can be looked up by its
 * PART_ name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Svg.Skia;
using RenlaNor.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace RenlaNor.App.Views;

public partial class MainWindow : Window
{
    private enum AppStep
    {
        Welcome,
        AgreementTerms,
        ChooseNickname,
        Home,
        Profile,
        DeviceDetails,
        Settings,
        Information
    }

    private static Canvas CreateCloseTabCanvas()
    {
        var nameScope = new NameScope();
        var canvas = new Canvas
        {
            Width = 42,
            Height = 86
        };
        // Attaching the scope makes this canvas the root where the PART_ names resolve.
        NameScope.SetNameScope(canvas, nameScope);

        // Alpha 0x00 leaves the fill fully transparent; the outline runs from x 6 to 42, with a
        // diagonal lower edge from (6,50) to (42,86).
        var background = new Path
        {
            Name = "PART_Bg",
            Fill = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Data = Geometry.Parse("M6 0L6 50L42 86L42 0Z")
        };
        canvas.Children.Add(background);
        nameScope.Register("PART_Bg", background);

        // Alpha 0xB2 is 178 of 255, about 70 percent opacity; the X is centred at (24,24) and
        // spans 17 to 31 on both axes.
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
