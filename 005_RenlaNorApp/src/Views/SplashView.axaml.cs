using Avalonia.Controls;

namespace RenlaNor.App.Views;

/// <summary>
/// Full-window startup surface. Paints a dark gradient wash with a vignette,
/// faint decorative shapes (arrow, ring, cross, triangle), the brand mark and
/// an indeterminate progress strip.
/// </summary>
public partial class SplashView : UserControl
{
    public SplashView()
    {
        // Loads the XAML layout; without this call the splash renders nothing.
        InitializeComponent();
    }
}
