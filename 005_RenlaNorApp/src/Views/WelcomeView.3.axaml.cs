using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Views
{
    public partial class WelcomeView : UserControl
    {
    }
}
