/*
 * Builds its content in code: an ItemsControl whose panel is a Canvas and whose items follow the
 * Keys property, with each item shown as a button made by BuildKey and bound to a
 * KeyAssignmentOptionViewModel. When a container is prepared, it is pinned at the key's CanvasX
 * and CanvasY. Because a Canvas asks for no size of its own, MeasureOverride reports the keys'
 * bounding extent, and any change to the items list invalidates measure so that extent is taken
 * again.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views.DeviceDetailsSections;

/// <summary>
/// The keyboard's keys as buttons placed at each key's canvas bounds (CanvasX/Y, PixelWidth/Height).
/// A click runs the key's SelectCommand with the key. As a target picker (the key-assignment dialog)
/// the selected key is drawn in the accent colour. The view is as large as the keys' extent.
/// </summary>
internal sealed class RasterKeyboardOverlayView : UserControl
{
    public static readonly StyledProperty<bool> IsTargetPickerProperty =
        AvaloniaProperty.Register<RasterKeyboardOverlayView, bool>(nameof(IsTargetPicker));

    public static readonly StyledProperty<IEnumerable?> KeysProperty =
        AvaloniaProperty.Register<RasterKeyboardOverlayView, IEnumerable?>(nameof(Keys));

    /// <summary>
    /// Both brushes are shared by every key button, and SelectedKeyBrush is used only while
    /// IsTargetPicker is true.
    /// </summary>
    private static readonly IBrush KeyBrush = new SolidColorBrush(Color.Parse("#1ABEBCEA"));
    private static readonly IBrush SelectedKeyBrush = new SolidColorBrush(Color.Parse("#996357FF"));

    public RasterKeyboardOverlayView()
    {
        var keys = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new Canvas()),
            ItemTemplate = new FuncDataTemplate<KeyAssignmentOptionViewModel>((_, _) => BuildKey())
        };
        // ItemsSource follows KeysProperty through an observable, so assigning a new Keys swaps
        // the items without rebuilding the control.
        keys.Bind(ItemsControl.ItemsSourceProperty, this.GetObservable(KeysProperty));
        // Any add, remove or reset in the items re-runs MeasureOverride, so the view's size tracks
        // the keys.
        keys.Items.CollectionChanged += (_, _) => InvalidateMeasure();
        keys.ContainerPrepared += (_, e) =>
        {
            // The position is set on the container, which is the Canvas's direct child, not on the
            // button from BuildKey. An item that is not a key view model gets no position set.
            if (e.Container.DataContext is KeyAssignmentOptionViewModel key)
            {
                Canvas.SetLeft(e.Container, key.CanvasX);
                Canvas.SetTop(e.Container, key.CanvasY);
            }
        };
        Content = keys;
    }

    public bool IsTargetPicker
    {
        get => GetValue(IsTargetPickerProperty);
        set => SetValue(IsTargetPickerProperty, value);
    }

    public IEnumerable? Keys
    {
        get => GetValue(KeysProperty);
        set => SetValue(KeysProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        base.MeasureOverride(availableSize);
        // The base measure still runs so the children are measured, but only
        // KeyAssignmentOptionViewModel items count toward the size. For example, keys at CanvasX 0
        // and 44, each 40 wide, give a width of 84, and the height is found the same way from
        // CanvasY plus PixelHeight. No keys gives a zero size.
        var keys = Keys?.OfType<KeyAssignmentOptionViewModel>().ToList() ?? [];
        return keys.Count == 0
            ? default
            : new Size(keys.Max(k => k.CanvasX + k.PixelWidth), keys.Max(k => k.CanvasY + k.PixelHeight));
    }

    private Control BuildKey()
    {
        var label = new TextBlock
        {
            FontSize = 11,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The label binds to KeyLabel on the item's DataContext, which is the key view model.
        label.Bind(TextBlock.TextProperty, new Binding(nameof(KeyAssignmentOptionViewModel.KeyLabel)));
        var key = new Button
        {
            Padding = new Thickness(0),
            Margin = new Thickness(1),
            CornerRadius = new CornerRadius(0),
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = label
        };
        // The button's size comes from the key's own pixel size, the same values MeasureOverride
        // adds to its position.
        key.Bind(WidthProperty, new Binding(nameof(KeyAssignmentOptionViewModel.PixelWidth)));
        key.Bind(HeightProperty, new Binding(nameof(KeyAssignmentOptionViewModel.PixelHeight)));
        key.Bind(Button.CommandProperty, new Binding(nameof(KeyAssignmentOptionViewModel.SelectCommand)));
        // An empty Binding passes the DataContext itself, so SelectCommand receives the key view
        // model as its parameter.
        key.Bind(Button.CommandParameterProperty, new Binding());
        // The background follows IsSelected, while IsTargetPicker is read inside the converter
        // each time IsSelected is converted. Outside a target picker, every key uses KeyBrush even
        // when it is selected.
        key.Bind(BackgroundProperty, new Binding(nameof(KeyAssignmentOptionViewModel.IsSelected))
        {
            Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, IBrush>(
                selected => selected && IsTargetPicker ? SelectedKeyBrush : KeyBrush)
        });
        return key;
    }
}
