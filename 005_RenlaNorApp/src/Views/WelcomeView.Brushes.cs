/*
 * Holds the welcome view's fixed palette as static read-only brushes, each created once when the
 * type initializes and shared by every WelcomeView instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RenlaNor.App.Services;
using RenlaNor.App.ViewModels;
using RenlaNor.Common.Controls;

namespace RenlaNor.App.Views
{
    public partial class WelcomeView : UserControl
    {
        private static readonly IBrush HoverTextBrush = new SolidColorBrush(Color.Parse("#786DFF"));
        private static readonly IBrush DefaultTextBrush = Brushes.White;
        private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#FF383C"));
        /// <summary>
        /// Color.Parse reads eight-digit hex with alpha first, so this border brush and
        /// AttemptFreeBrush below are translucent and differ only in opacity.
        /// </summary>
        private static readonly IBrush NormalBorderBrush = new SolidColorBrush(Color.Parse("#4DBEBCEA"));
        private static readonly IBrush FocusBorderBrush = new SolidColorBrush(Color.Parse("#6357FF"));
        private static readonly IBrush HoverBorderBrush = new SolidColorBrush(Color.Parse("#786DFF"));
        /// <summary>
        /// Uses the same colour as ErrorBrush but is a separate instance, so either can change
        /// without affecting the other.
        /// </summary>
        private static readonly IBrush AttemptUsedBrush = new SolidColorBrush(Color.Parse("#FF383C"));
        private static readonly IBrush AttemptFreeBrush = new SolidColorBrush(Color.Parse("#33BEBCEA"));
    }
}
