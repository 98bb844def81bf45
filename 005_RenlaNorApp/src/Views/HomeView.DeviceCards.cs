/*
 * Builds the controls for the home view's device area: a wrapping panel that lays cards out with
 * 16-unit gaps, and the cards placed in it. Single and double cards send taps to
 * OnDeviceCardTapped, while the inactive and add-device cards get no tap handler here.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia;
#nullable disable
namespace RenlaNor.App.Views;
public partial class HomeView : UserControl
{
  private static Panel BuildDevicesPanel()
  {
    return new WrapPanel
    {
      ItemSpacing = 16.0,
      LineSpacing = 16.0,
      ClipToBounds = false,
      HorizontalAlignment = HorizontalAlignment.Left
    };
  }

  private Control BuildSingleCard()
  {
    SingleCard card = new SingleCard();
    // Listening on both Direct and Bubble means a tap on any child inside the card also reaches
    // the handler.
    card.AddHandler(InputElement.TappedEvent, OnDeviceCardTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    return card;
  }

  private Control BuildDoubleCard()
  {
    DoubleCard card = new DoubleCard();
    card.AddHandler(InputElement.TappedEvent, OnDeviceCardTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    return card;
  }

  private static Control BuildInactiveCard()
  {
    // Holding both placeholders lets the card switch shape when IsDouble changes, without being
    // rebuilt.
    Panel root = new Panel();
    InactiveDeviceCard inactiveDeviceCard = new InactiveDeviceCard();
    root.Children.Add(inactiveDeviceCard);
    // Both placeholders share one Panel. The negated binding keeps exactly one visible, chosen by
    // IsDouble on the inherited DataContext.
    inactiveDeviceCard.Bind(Visual.IsVisibleProperty, new Binding("!IsDouble"));
    InactiveDoubleCard inactiveDoubleCard = new InactiveDoubleCard();
    root.Children.Add(inactiveDoubleCard);
    inactiveDoubleCard.Bind(Visual.IsVisibleProperty, new Binding("IsDouble"));
    return root;
  }

  private static Control BuildAddDeviceCard()
  {
    return new AddDeviceCard();
  }
}
