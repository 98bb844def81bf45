/*
 * Final step view that shows a localized success, failure or refusal message and raises
 * FinishRequested when its finish button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

namespace RenlaNor.Uninstaller.Views;

internal partial class CompleteStepView : UserControl
{
    public event EventHandler? FinishRequested;

    public CompleteStepView()
    {
        InitializeComponent();
        // Controls are looked up by name after InitializeComponent loads the markup, and a missing
        // button throws here.
        this.FindControl<Button>("FinishButton")!.Click += OnFinishClick;
    }

    public void SetResult(bool succeeded)
    {
        var title = this.FindControl<TextBlock>("CompleteTitleText")!;
        var subtitle = this.FindControl<TextBlock>("CompleteMessageText")!;

        // On success only the title changes, so the subtitle keeps whatever text it already had.
        if (succeeded)
        {
            title.Text = LocalizationManager.GetString("Step3_Title_Success");
        }
        else
        {
            title.Text = LocalizationManager.GetString("Step3_Title_Failed");
            subtitle.Text = LocalizationManager.GetString("Step3_Subtitle_Failed");
        }
    }

    public void SetRefused()
    {
        var title = this.FindControl<TextBlock>("CompleteTitleText")!;
        var subtitle = this.FindControl<TextBlock>("CompleteMessageText")!;
        title.Text = LocalizationManager.GetString("Step3_Title_Refused");
        subtitle.Text = LocalizationManager.GetString("Step3_Subtitle_Refused");
    }

    private void OnFinishClick(object? sender, RoutedEventArgs e)
    {
        // With no subscribers, a click does nothing.
        FinishRequested?.Invoke(this, EventArgs.Empty);
    }
}
