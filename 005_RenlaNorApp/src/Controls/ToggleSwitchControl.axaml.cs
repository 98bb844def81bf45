/*
 * A user control with an IsChecked value and an optional Command that takes over toggling when
 * set. When a Command is present, tunnel-phase handlers catch pointer releases and Space or Enter
 * presses, mark them handled so child controls never receive them, and run the command if it can
 * execute. Without a Command, the events pass through untouched.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace RenlaNor.App.Controls;

internal partial class ToggleSwitchControl : UserControl
{
    public static readonly StyledProperty<bool> IsCheckedProperty =
        AvaloniaProperty.Register<ToggleSwitchControl, bool>(nameof(IsChecked), defaultBindingMode: BindingMode.TwoWay);

    public bool IsChecked
    {
        get => GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    /// <summary>
    /// Null by default, and while null neither interceptor handles anything.
    /// </summary>
    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<ToggleSwitchControl, ICommand?>(nameof(Command));

    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public ToggleSwitchControl()
    {
        InitializeComponent();

        // This fires at the tunnel phase (before the inner ToggleButton),
        // so e.Handled = true here prevents the ToggleButton from ever seeing the event.
        AddHandler(PointerReleasedEvent, OnPointerReleasedInterceptor, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnKeyDownInterceptor, RoutingStrategies.Tunnel);
    }

    private void OnPointerReleasedInterceptor(object? sender, PointerReleasedEventArgs e)
    {
        // Read once so the null check, CanExecute and Execute all use the same command.
        var cmd = Command;
        if (cmd is null)
        {
            return;
        }

        // Handled is set even when CanExecute is false, so a disabled command blocks the toggle.
        e.Handled = true;
        if (cmd.CanExecute(null))
        {
            cmd.Execute(null);
        }
    }

    private void OnKeyDownInterceptor(object? sender, KeyEventArgs e)
    {
        // Other keys, such as Tab, stay unhandled so focus navigation keeps working.
        if (e.Key is not (Key.Space or Key.Enter))
        {
            return;
        }

        var cmd = Command;
        if (cmd is null)
        {
            return;
        }

        e.Handled = true;
        if (cmd.CanExecute(null))
        {
            cmd.Execute(null);
        }
    }
}
