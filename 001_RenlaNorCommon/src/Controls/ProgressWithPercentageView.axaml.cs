using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RenlaNor.Common.Controls;

/// <summary>
/// A bar with the percentage beside it.
/// </summary>
public partial class ProgressWithPercentageView : UserControl
{
    public ProgressWithPercentageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Takes a fraction; values outside 0..1 are clamped, and the text shows it times 100.
    /// </summary>
    public void SetProgress(double value)
    {
        var fraction = Math.Clamp(value, 0, 1);
        this.FindControl<ProgressBar>("ProgressBar")!.Value = fraction;
        this.FindControl<TextBlock>("PercentageText")!.Text =
            Math.Round(fraction * 100).ToString(CultureInfo.InvariantCulture) + " %";
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
