/*
 * Draws each item as a rounded path that ignores clicks and is blurred into a glow. The item
 * supplies the shape, stroke width and blur radius, and the nearest ItemsControl's DataContext
 * supplies the colour.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using RenlaNor.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace RenlaNor.App.Views;

public partial class DeviceDetailsView : UserControl
{
    /// <summary>
    /// The factory ignores its arguments and builds a new path for every item.
    /// </summary>
    public static readonly FuncDataTemplate<object> GlowPathTemplate = new((_, _) => CreateGlowPath());

    private static Path CreateGlowPath()
    {
        var path = new Path
        {
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            IsHitTestVisible = false
        };

        // The item's Geometry string is path markup, parsed into a Geometry whenever it changes.
        path.Bind(Path.DataProperty, new Binding("Geometry") { Converter = new FuncValueConverter<string, Geometry>(Geometry.Parse) });
        // Fill and stroke share one brush from the ancestor's DataContext, because this path's
        // DataContext is the item.
        path.Bind(Path.FillProperty, CreateAncestorBinding("DataContext.DeviceGlowBrush"));
        path.Bind(Path.StrokeProperty, CreateAncestorBinding("DataContext.DeviceGlowBrush"));
        path.Bind(Path.StrokeThicknessProperty, new Binding("StrokeThickness"));

        var blur = new BlurEffect();
        // Blur radius binds per item, so each item controls its own glow width.
        // The effect has no DataContext of its own: it reads the item through the path's.
        blur.Bind(BlurEffect.RadiusProperty, new Binding("DataContext.BlurRadius") { Source = path });
        path.Effect = blur;

        return path;
    }

    private static Binding CreateAncestorBinding(string propertyPath)
    {
        return new Binding(propertyPath)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }
}
