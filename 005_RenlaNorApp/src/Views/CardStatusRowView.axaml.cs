using Avalonia.Controls;

namespace RenlaNor.App.Views;

/// <summary>
/// Status row content: Connection · AudioOut · AudioIn · Battery,
/// separated by vertical bars.
/// </summary>
internal partial class CardStatusRowView : UserControl
{
    /// <summary>
    /// DataContext must be a DeviceCardViewModel; the markup compiles its bindings against it.
    /// </summary>
    public CardStatusRowView()
    {
        InitializeComponent();
    }
}
