using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace RenlaNor.App.Controls;

internal partial class RgbColorPickerControl : UserControl
{
}
