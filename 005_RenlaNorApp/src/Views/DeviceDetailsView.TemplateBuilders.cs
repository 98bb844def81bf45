#pragma warning disable 105
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
#pragma warning restore 105


namespace RenlaNor.App.Views
{
    partial class DeviceDetailsView
    {
        partial class XamlClosure_3
        {
            public static global::System.Object Build_1(global::System.IServiceProvider prov)
            {
                return new global::RenlaNor.App.Converters.NavSectionToIconOpacityConverter();
            }
            public static global::System.Object Build_2(global::System.IServiceProvider prov)
            {
                return new global::RenlaNor.App.Converters.NavSectionToIconTintConverter();
            }
            private static global::Avalonia.Data.Binding ItemsControlDataContextBinding(string path)
            {
                return new global::Avalonia.Data.Binding("DataContext." + path)
                {
                    RelativeSource = new global::Avalonia.Data.RelativeSource(global::Avalonia.Data.RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(global::Avalonia.Controls.ItemsControl)
                    }
                };
            }
            public static global::System.Object Build_3(global::System.IServiceProvider prov)
            {
                var button = new global::Avalonia.Controls.Button();
                button.Background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u);
                button.BorderThickness = new global::Avalonia.Thickness(0d, 0d, 0d, 0d);
                button.Padding = new global::Avalonia.Thickness(12d, 0d, 12d, 0d);
                button.Height = 40d;
                button.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                button.Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand);
                button.Bind(global::Avalonia.Controls.Button.CommandProperty, ItemsControlDataContextBinding("NavigateRiverCommand"));
                button.Bind(global::Avalonia.Controls.Button.CommandParameterProperty, new global::Avalonia.Data.Binding());
                var pointerOverStyle = new global::Avalonia.Styling.Style(x => x.OfType<global::Avalonia.Controls.Button>().Class(":pointerover").Template().OfType<global::Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"));
                pointerOverStyle.Setters.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(442718207u)));
                button.Styles.Add(pointerOverStyle);
                var textBlock = new global::Avalonia.Controls.TextBlock();
                button.Content = textBlock;
                textBlock.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding("Text"));
                textBlock.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(uint.MaxValue);
                textBlock.Bind(global::Avalonia.Controls.TextBlock.FontFamilyProperty, textBlock.GetResourceObservable("BaseAppFont"));
                textBlock.FontSize = 16d;
                textBlock.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                textBlock.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
                return button;
            }
            public static global::System.Object Build_4(global::System.IServiceProvider prov)
            {
                var canvas = new global::Avalonia.Controls.Canvas();
                canvas.Bind(global::Avalonia.Layout.Layoutable.WidthProperty, new global::Avalonia.Data.Binding("Width"));
                canvas.Bind(global::Avalonia.Layout.Layoutable.HeightProperty, new global::Avalonia.Data.Binding("Height"));
                canvas.SetValue(global::Avalonia.Visual.ClipToBoundsProperty, false, global::Avalonia.Data.BindingPriority.Template);
                return canvas;
            }
            public static global::System.Object Build_5(global::System.IServiceProvider prov)
            {
                var path = new global::Avalonia.Controls.Shapes.Path();
                path.Bind(global::Avalonia.Controls.Shapes.Path.DataProperty, new global::Avalonia.Data.Binding("OutlineData"));
                path.Bind(global::Avalonia.Controls.Shapes.Shape.FillProperty, ItemsControlDataContextBinding("Icon"));
                path.Bind(global::Avalonia.Controls.Shapes.Shape.StrokeProperty, ItemsControlDataContextBinding("Icon"));
                path.Bind(global::Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty, new global::Avalonia.Data.Binding("BorderThickness"));
                path.StrokeLineCap = global::Avalonia.Media.PenLineCap.Round;
                path.StrokeJoin = global::Avalonia.Media.PenLineJoin.Round;
                path.IsHitTestVisible = false;
                var blurEffect = new global::Avalonia.Media.BlurEffect();
                blurEffect.Bind(global::Avalonia.Media.BlurEffect.RadiusProperty, new global::Avalonia.Data.Binding("BorderBlurRadius"));
                path.Effect = blurEffect;
                return path;
            }
            public static global::System.Object Build_6(global::System.IServiceProvider prov)
            {
                var canvas = new global::Avalonia.Controls.Canvas();
                canvas.Bind(global::Avalonia.Layout.Layoutable.WidthProperty, new global::Avalonia.Data.Binding("Width"));
                canvas.Bind(global::Avalonia.Layout.Layoutable.HeightProperty, new global::Avalonia.Data.Binding("Height"));
                canvas.SetValue(global::Avalonia.Visual.ClipToBoundsProperty, false, global::Avalonia.Data.BindingPriority.Template);
                return canvas;
            }
        }
    }
}
