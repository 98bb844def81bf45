/*
 * Raises BackRequested when the back button is clicked, and runs the view model's deselect command
 * when the keyboard panel is pressed.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views
{
    public partial class DeviceDetailsView : UserControl
    {
        public event Action? BackRequested;

        public DeviceDetailsView()
        {
            InitializeComponent();
            // Because of the !, a missing BackButton throws here during construction.
            this.FindControl<Button>("BackButton")!.Click += OnBackClick;
        }

        private void OnBackClick(object? sender, RoutedEventArgs e)
        {
            BackRequested?.Invoke();
        }

        private void OnKeyboardPanelPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Nothing happens while DataContext is null or any other type.
            if (DataContext is DeviceDetailsViewModel vm)
                vm.DeselectPhysicalKeyCommand.Execute(null);
        }
    }
}
