/*
 * Turns presses and left-button drags on Grid tracks in the settings section into values on the
 * DeviceDetailsViewModel in DataContext. Each setting has a pressed handler that captures the
 * pointer and sets the value at once, and a moved handler that keeps updating it while the left
 * button stays down. Each updater maps the pointer's X, as a fraction of the grid's width, onto
 * that setting's range.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views.DeviceDetailsSections;

internal partial class SettingsSectionView : UserControl
{
    public SettingsSectionView()
    {
        InitializeComponent();
    }

    private void OnButtonDebouncePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Grid grid) return;
        // Capturing the pointer keeps later move events going to this grid while the drag leaves
        // its bounds, so the value keeps tracking until release.
        e.Pointer.Capture(grid);
        UpdateDeviceSliderFromPointer(
            grid,
            e.GetPosition(grid),
            static vm => vm.ButtonDebounceSetting);
        // Marking the event handled stops it bubbling to parent controls once the slider has used
        // it.
        e.Handled = true;
    }

    private void OnButtonDebouncePointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Grid grid) return;
        // Plain hover moves carry no left button, so they are ignored and only a held drag changes
        // the value.
        if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;

        UpdateDeviceSliderFromPointer(
            grid,
            e.GetPosition(grid),
            static vm => vm.ButtonDebounceSetting);
        e.Handled = true;
    }

    /// <summary>
    /// The getSetting selector picks which MouseSettingViewModel receives the fraction, and the
    /// setting itself maps that fraction to its own value.
    /// </summary>
    private void UpdateDeviceSliderFromPointer(
        Grid grid,
        Point position,
        Func<DeviceDetailsViewModel, MouseSettingViewModel?> getSetting)
    {
        var width = grid.Bounds.Width;
        // A zero width before layout would make the division below meaningless, so the update is
        // skipped.
        if (width <= 0) return;

        if (DataContext is not DeviceDetailsViewModel vm) return;
        // The clamp pins drags past either end to 0 or 1, and nothing changes when
        // ButtonDebounceSetting is null.
        getSetting(vm)?.SetSliderFromFraction(Math.Clamp(position.X / width, 0, 1));
    }

    private void OnScrollLinesPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Grid grid) return;
        e.Pointer.Capture(grid);
        UpdateScrollLinesFromPointer(grid, e.GetPosition(grid));
        e.Handled = true;
    }

    private void OnScrollLinesPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Grid grid) return;
        if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;

        UpdateScrollLinesFromPointer(grid, e.GetPosition(grid));
        e.Handled = true;
    }

    private void UpdateScrollLinesFromPointer(Grid grid, Point position)
    {
        var width = grid.Bounds.Width;
        if (width <= 0) return;

        // Maps 0..1 of the width onto 1..100; on a 200-wide grid, X = 100 gives 0.5 * 99 + 1 =
        // 50.5, which is not rounded here.
        var newValue = Math.Clamp(position.X / width * 99 + 1, 1, 100);
        if (DataContext is DeviceDetailsViewModel vm) vm.ScrollLines = newValue;
    }

    private void OnDoubleClickSpeedPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Grid grid) return;
        e.Pointer.Capture(grid);
        UpdateDoubleClickSpeedFromPointer(grid, e.GetPosition(grid));
        e.Handled = true;
    }

    private void OnDoubleClickSpeedPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Grid grid) return;
        if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;

        UpdateDoubleClickSpeedFromPointer(grid, e.GetPosition(grid));
        e.Handled = true;
    }

    private void UpdateDoubleClickSpeedFromPointer(Grid grid, Point position)
    {
        var width = grid.Bounds.Width;
        if (width <= 0) return;

        // Maps the width onto 100..900; a quarter of the way across gives 0.25 * 800 + 100 = 300.
        var newValue = Math.Clamp(position.X / width * 800 + 100, 100, 900);
        if (DataContext is DeviceDetailsViewModel vm) vm.DoubleClickSpeed = newValue;
    }

    private void OnSleepTimerPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Grid grid) return;
        e.Pointer.Capture(grid);
        UpdateSleepTimerFromPointer(grid, e.GetPosition(grid));
        e.Handled = true;
    }

    private void OnSleepTimerPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Grid grid) return;
        if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;

        UpdateSleepTimerFromPointer(grid, e.GetPosition(grid));
        e.Handled = true;
    }

    private void UpdateSleepTimerFromPointer(Grid grid, Point position)
    {
        var width = grid.Bounds.Width;
        if (width <= 0) return;

        // Maps the width onto 30..300; three quarters across gives 0.75 * 270 + 30 = 232.5.
        var newValue = Math.Clamp(position.X / width * 270 + 30, 30, 300);
        if (DataContext is DeviceDetailsViewModel vm) vm.SleepTimer = newValue;
    }
}
