/*
 * Code-behind for a welcome step that turns its two button clicks into events. Cancel raises
 * CancelRequested, and uninstall raises UninstallRequested, which carries whether the
 * profiles-and-settings checkbox was ticked.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace RenlaNor.Uninstaller.Views
{
    internal partial class WelcomeStepView : UserControl
    {
        public event EventHandler? CancelRequested;
        public event EventHandler<bool>? UninstallRequested;

        public WelcomeStepView()
        {
            InitializeComponent();
            // Handlers are attached only after InitializeComponent, because the named buttons
            // exist only once the markup is loaded.
            this.FindControl<Button>("CancelButton")!.Click += OnCancelClick;
            this.FindControl<Button>("UninstallButton")!.Click += OnUninstallClick;
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnUninstallClick(object? sender, RoutedEventArgs e)
        {
            // An unset (null) checkbox state counts as false, so profiles and settings are kept
            // unless the box is ticked.
            bool deleteProfilesAndSettings = this.FindControl<CheckBox>("DeleteProfilesSettingsCheckBox")!.IsChecked.GetValueOrDefault();
            UninstallRequested?.Invoke(this, deleteProfilesAndSettings);
        }
    }
}
