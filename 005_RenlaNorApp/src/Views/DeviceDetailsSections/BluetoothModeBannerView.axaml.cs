using Avalonia.Controls;

namespace RenlaNor.App.Views.DeviceDetailsSections;

/// <summary>
/// The wireless informational banner surfaced on the Device Details
/// view when a device is connected over Bluetooth.
/// Visibility is driven by the host view-model through
/// <see cref="Avalonia.Visual.IsVisibleProperty"/>; the XAML binds
/// against the associated <c>IsBluetoothModeBannerVisible</c> property.
///
/// The banner listens to nothing else — there is no action button or
/// dismiss affordance, and it holds no per-instance state.
/// </summary>
internal partial class BluetoothModeBannerView : UserControl
{
    /// <summary>
    /// Loads the XAML. Until the Settings path resolves, the visibility binding falls back to
    /// False, and hit testing is off so clicks pass through.
    /// </summary>
    public BluetoothModeBannerView() { InitializeComponent(); }
}
