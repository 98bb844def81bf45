using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;

namespace RenlaNor.App.Views;

/// <summary>
/// A device card on Home. The dots button toggles the card's menu; any menu choice closes it.
/// SingleCard, DoubleCard and the inactive cards are this card at their own size.
/// </summary>
public partial class DeviceCardView : UserControl
{
    public static readonly IValueConverter ConnectedOpacity = new FuncValueConverter<bool, double>(connected => connected ? 1.0 : 0.4);

    public DeviceCardView()
    {
        InitializeComponent();
        DotsButton.Click += (_, _) => DotsOverlay.IsVisible = !DotsOverlay.IsVisible;
        DotsOverlay.AddHandler(Button.ClickEvent, (_, _) => DotsOverlay.IsVisible = false, RoutingStrategies.Bubble);
    }
}

/// <summary>A card taking one slot of the device grid.</summary>
public class SingleCard : DeviceCardView;

/// <summary>A card taking two slots of the device grid (16 px gap between slots).</summary>
public class DoubleCard : DeviceCardView
{
    public DoubleCard() => Width = 576;
}

/// <summary>A remembered device with no live transport.</summary>
public class InactiveDeviceCard : DeviceCardView;

/// <summary>A remembered two-slot device with no live transport.</summary>
public class InactiveDoubleCard : DoubleCard;
