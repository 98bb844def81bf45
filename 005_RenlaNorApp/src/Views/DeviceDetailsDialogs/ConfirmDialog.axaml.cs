/*
 * Holds a confirmation dialog's title, body text, confirm-button text and its confirm and cancel
 * commands as styled properties, so a parent can set them directly or bind them. The constructor
 * only loads the dialog's markup, and no command is run from this code.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;

namespace RenlaNor.App.Views.DeviceDetailsDialogs;

internal partial class ConfirmDialog : UserControl
{
    public static readonly StyledProperty<string?> TitleProperty = AvaloniaProperty.Register<ConfirmDialog, string?>(nameof(Title));
    public static readonly StyledProperty<string?> BodyProperty = AvaloniaProperty.Register<ConfirmDialog, string?>(nameof(Body));
    public static readonly StyledProperty<string?> ConfirmTextProperty = AvaloniaProperty.Register<ConfirmDialog, string?>(nameof(ConfirmText));
    public static readonly StyledProperty<ICommand?> ConfirmCommandProperty = AvaloniaProperty.Register<ConfirmDialog, ICommand?>(nameof(ConfirmCommand));
    public static readonly StyledProperty<ICommand?> CancelCommandProperty = AvaloniaProperty.Register<ConfirmDialog, ICommand?>(nameof(CancelCommand));

    public ConfirmDialog() => InitializeComponent();

    /// <summary>
    /// Each accessor only wraps GetValue or SetValue, so a value set here and one set by a binding
    /// or style end up in the same property store.
    /// </summary>
    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Body { get => GetValue(BodyProperty); set => SetValue(BodyProperty, value); }
    public string? ConfirmText { get => GetValue(ConfirmTextProperty); set => SetValue(ConfirmTextProperty, value); }
    public ICommand? ConfirmCommand { get => GetValue(ConfirmCommandProperty); set => SetValue(ConfirmCommandProperty, value); }
    public ICommand? CancelCommand { get => GetValue(CancelCommandProperty); set => SetValue(CancelCommandProperty, value); }
}
