/*
 * Code-behind for the DPI section that turns pointer and keyboard input into calls on the
 * DeviceDetailsViewModel held in DataContext. Dragging on the lift-off grid maps the pointer's
 * horizontal position to a 0–1 slider fraction. The custom DPI box accepts only digits and commits
 * on Enter, on lost focus, or on any press outside it. That outside-press watch is a top-level
 * tunnel handler added on focus and removed on lost focus or detach.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class DpiSectionView : UserControl
{
    /// <summary>
    /// Box whose outside presses are watched; null means no watch is active.
    /// </summary>
    private TextBox? _customDpiInput;
    /// <summary>
    /// Set while the handler rewrites Text, so the TextChanged raised by that write returns early.
    /// </summary>
    private bool _sanitizingCustomDpi;

    public DpiSectionView()
    {
        InitializeComponent();
    }

    private void OnLiftOffPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Grid grid)
        {
            return;
        }

        // Capture keeps move events coming to the grid after the pointer leaves it, so the drag
        // continues past its edges.
        e.Pointer.Capture(grid);
        UpdateLiftOffFromPointer(grid, e.GetPosition(grid));
        e.Handled = true;
    }

    private void OnLiftOffPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Grid grid)
        {
            return;
        }

        // Moves without the left button held are hover, not drag.
        if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed)
        {
            return;
        }

        UpdateLiftOffFromPointer(grid, e.GetPosition(grid));
        e.Handled = true;
    }

    private void UpdateLiftOffFromPointer(Grid grid, Point position)
    {
        var width = grid.Bounds.Width;
        // An unmeasured grid has zero width, and dividing by it would not give a usable fraction.
        if (width <= 0)
        {
            return;
        }

        if (DataContext is not DeviceDetailsViewModel vm)
        {
            return;
        }

        // Example: X = 150 on a 200-wide grid gives 0.75, and X = -20 clamps to 0.
        vm.LiftOffSetting?.SetSliderFromFraction(Math.Clamp(position.X / width, 0.0, 1.0));
    }

    private void OnCustomDpiFractionChanged(object? sender, double fraction)
    {
        if (DataContext is DeviceDetailsViewModel vm)
        {
            vm.SetCustomDpiFraction(fraction);
        }
    }

    private void OnCustomDpiDragCompleted(object? sender, EventArgs e)
    {
        if (DataContext is DeviceDetailsViewModel vm)
        {
            vm.CommitCustomDpiDrag();
        }
    }

    private void OnCustomDpiGotFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DeviceDetailsViewModel vm)
        {
            vm.BeginCustomDpiEdit();
        }

        _customDpiInput = sender as TextBox;
        // Tunnel routing sees the press before controls under the top level can handle it.
        TopLevel.GetTopLevel(this)?.AddHandler(
            InputElement.PointerPressedEvent,
            OnTopLevelPointerPressed,
            RoutingStrategies.Tunnel);
    }

    private void OnTopLevelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var box = _customDpiInput;
        if (box is null)
        {
            return;
        }

        // A press on the box or any visual inside it leaves the edit open.
        var source = e.Source as Visual;
        while (source is not null)
        {
            if (ReferenceEquals(source, box))
            {
                return;
            }

            source = source.GetVisualParent();
        }

        CommitCustomDpi(box);
    }

    private void StopWatchingForOutsideClick()
    {
        TopLevel.GetTopLevel(this)?.RemoveHandler(
            InputElement.PointerPressedEvent,
            OnTopLevelPointerPressed);
        _customDpiInput = null;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        StopWatchingForOutsideClick();
        base.OnDetachedFromVisualTree(e);
    }

    private void OnCustomDpiTextInput(object? sender, TextInputEventArgs e)
    {
        // Rejects inserted text that holds any non-digit; text arriving by other routes is cleaned
        // in OnCustomDpiTextChanged.
        if (!string.IsNullOrEmpty(e.Text) && e.Text.Any(c => !char.IsAsciiDigit(c)))
        {
            e.Handled = true;
        }
    }

    private void OnCustomDpiTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_sanitizingCustomDpi || sender is not TextBox box)
        {
            return;
        }

        var text = box.Text;
        var cleaned = DeviceDetailsViewModel.KeepDigitsOnly(text);
        if (cleaned == text)
        {
            return;
        }

        var caret = Math.Clamp(box.CaretIndex, 0, text?.Length ?? 0);
        // Example: "1a23" with the caret at 3 has two digits before it, so if the cleaned text is
        // "123" the caret lands at 2, after the same digit.
        var digitsBeforeCaret = text?.Take(caret).Count(char.IsAsciiDigit) ?? 0;

        _sanitizingCustomDpi = true;
        box.Text = cleaned;
        box.CaretIndex = Math.Clamp(digitsBeforeCaret, 0, cleaned.Length);
        _sanitizingCustomDpi = false;
    }

    private void CommitCustomDpi(TextBox box)
    {
        if (DataContext is not DeviceDetailsViewModel vm)
        {
            return;
        }

        vm.CommitCustomDpiText(box.Text);
        // Shows the view model's settled text rather than the raw entry.
        box.Text = vm.CustomDpiText;
    }

    private void OnCustomDpiKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        if (sender is TextBox box)
        {
            CommitCustomDpi(box);
            e.Handled = true;
        }
    }

    private void OnCustomDpiLostFocus(object? sender, RoutedEventArgs e)
    {
        // Dropped before committing, so later presses cannot commit again.
        StopWatchingForOutsideClick();

        if (sender is TextBox box)
        {
            CommitCustomDpi(box);
        }

        (DataContext as DeviceDetailsViewModel)?.EndCustomDpiEdit();
    }
}
