/*
 * Code-behind for a progress step that loads its markup and lets callers set a status line and a
 * progress value, finding each named control again on every call.
 */
using Avalonia.Controls;

namespace RenlaNor.Uninstaller.Views
{
    internal partial class ProgressStepView : UserControl
    {
        public ProgressStepView()
        {
            InitializeComponent();
        }

        public void SetStatus(string text)
        {
            this.FindControl<TextBlock>("ProgressStatusText")!.Text = text;
        }

        public void SetProgress(double value)
        {
            // The value is passed straight to the shared progress control, which does its own
            // display.
            this.FindControl<RenlaNor.Common.Controls.ProgressWithPercentageView>("UninstallProgressView")!.SetProgress(value);
        }
    }
}
