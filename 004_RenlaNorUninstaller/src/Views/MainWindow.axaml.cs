/*
 * Hosts a three-step uninstall wizard in which exactly one step view is visible at a time, chosen
 * by _currentStep through UpdateStepUi. When the welcome view asks to uninstall, the window
 * switches to the progress view and runs UninstallService on a worker thread. Each stage the
 * service reports is posted back to the UI thread to update the status text and progress bar. The
 * returned exit code sets the complete view to refused, succeeded or failed before it is shown.
 * Cancel, finish and the custom title-bar buttons close, minimize, maximize or drag the window.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace RenlaNor.Uninstaller.Views;

internal partial class MainWindow : Window
{
    private readonly WelcomeStepView _welcomeStep;
    private readonly ProgressStepView _progressStep;
    private readonly CompleteStepView _completeStep;
    /// <summary>
    /// Starts at Welcome; the constructor's UpdateStepUi call applies it before the window is
    /// shown.
    /// </summary>
    private UninstallStep _currentStep = UninstallStep.Welcome;

    public MainWindow()
    {
        InitializeComponent();
        // The null-forgiving operator assumes the XAML declares controls with exactly these names.
        _welcomeStep = this.FindControl<WelcomeStepView>("WelcomeStep")!;
        _progressStep = this.FindControl<ProgressStepView>("ProgressStep")!;
        _completeStep = this.FindControl<CompleteStepView>("CompleteStep")!;

        _welcomeStep.CancelRequested += OnCancelRequested;
        _welcomeStep.UninstallRequested += OnUninstallRequested;
        _completeStep.FinishRequested += OnFinishRequested;

        UpdateStepUi();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Detaches the constructor's handlers so the step views keep no references to the closed
        // window.
        _welcomeStep.CancelRequested -= OnCancelRequested;
        _welcomeStep.UninstallRequested -= OnUninstallRequested;
        _completeStep.FinishRequested -= OnFinishRequested;
        base.OnClosed(e);
    }

    private void OnCancelRequested(object? sender, EventArgs e) => Close();

    private void OnCloseWindowClick(object? sender, RoutedEventArgs e) => Close();

    private void OnMinimizeClick(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximizeClick(object? sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e) => BeginMoveDrag(e);

    private async void OnUninstallRequested(object? sender, bool deleteUserData)
    {
        // The progress view is shown before the work starts, so the user sees progress while it
        // runs.
        _currentStep = UninstallStep.Progress;
        UpdateStepUi();
        await RunUninstallAsync(deleteUserData);
    }

    private async Task RunUninstallAsync(bool deleteUserData)
    {
        _progressStep.SetStatus(LocalizationManager.GetString("Step2_Subtitle_StoppingService"));
        // Shown before the service reports any stage; reported stages then move the bar to 0.2,
        // 0.5 and 0.75, and completion sets it to 1.
        _progressStep.SetProgress(0.1);

        // Task.Run keeps the uninstall off the UI thread, so the stage callback must post its
        // updates to the dispatcher rather than touch controls directly.
        var exitCode = await Task.Run(() =>
            UninstallService.RunAsync(LaunchContext.StartupArgs, deleteUserData, stage => Dispatcher.UIThread.Post(() =>
            {
                // Any stage not listed here leaves the status and progress unchanged.
                switch (stage)
                {
                    case UninstallService.UninstallStage.StoppingDeviceHostService:
                        _progressStep.SetStatus(LocalizationManager.GetString("Step2_Subtitle_StoppingService"));
                        _progressStep.SetProgress(0.2);
                        break;
                    case UninstallService.UninstallStage.RemovingDeviceHostService:
                        _progressStep.SetStatus(LocalizationManager.GetString("Step2_Subtitle_RemovingService"));
                        _progressStep.SetProgress(0.5);
                        break;
                    case UninstallService.UninstallStage.RemovingFiles:
                        _progressStep.SetStatus(LocalizationManager.GetString("Step2_Subtitle_RemovingFiles"));
                        _progressStep.SetProgress(0.75);
                        break;
                }
            }))
        );

        // Exit code Succeeded is success; Refused is handled separately below, and any other code
        // is shown as a failure.
        var succeeded = exitCode == UninstallService.Succeeded;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _progressStep.SetProgress(1);
            // Refused is checked first so it gets its own message; every other code goes to
            // SetResult, with false for anything but Succeeded.
            if (exitCode == UninstallService.Refused)
                _completeStep.SetRefused();
            else
                _completeStep.SetResult(succeeded);
            _currentStep = UninstallStep.Complete;
            UpdateStepUi();
        });
    }

    private void OnFinishRequested(object? sender, EventArgs e) => Close();

    /// <summary>
    /// Visibility comes only from _currentStep, so call this after every change to it.
    /// </summary>
    private void UpdateStepUi()
    {
        _welcomeStep.IsVisible = _currentStep == UninstallStep.Welcome;
        _progressStep.IsVisible = _currentStep == UninstallStep.Progress;
        _completeStep.IsVisible = _currentStep == UninstallStep.Complete;
    }
}
