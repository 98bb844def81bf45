/*
 * Maps a notification type string to the icon and size used to draw it. VisualFor picks either
 * inline glyph path data or an embedded asset URI for each type. Null, unknown and unlisted types,
 * including Info and Session, fall back to the info icon.
 */
using Avalonia.Media;

namespace RenlaNor.App.Services;

/// <summary>
/// Per-type icon and size for notifications, so a kind can ship with the message
/// instead of every producer inventing its own rendering.
/// </summary>
public static class NotificationTypes
{
    public const string Info = "info";
    public const string DeviceConnected = "device_connected";
    public const string DeviceDisconnected = "device_disconnected";
    public const string LowBattery = "low_battery";
    public const string AppUpdate = "app_update";
    public const string Session = "session";
    public const string Contact = "contact";

    // Upload/Update-and-Restart glyph
    private const string AppUpdateGlyph =
        "M8 12L3 7L4.4 5.6L7 8.2V0H9V8.2L11.6 5.6L13 7L8 12ZM2 16C1.45 16 0.979167 15.8042 0.5875 15.4125C0.195833 15.0208 0 14.55 0 14V11H2V14H14V11H16V14C16 14.55 15.8042 15.0208 15.4125 15.4125C15.0208 15.8042 14.55 16 14 16H2Z";

    // Envelope glyph
    private const string ContactGlyph =
        "M2 16C1.45 16 0.979167 15.8042 0.5875 15.4125C0.195833 15.0208 0 14.55 0 14V2C0 1.45 0.195833 0.979167 0.5875 0.5875C0.979167 0.195833 1.45 0 2 0H18C18.55 0 19.0208 0.195833 19.4125 0.5875C19.8042 0.979167 20 1.45 20 2V14C20 14.55 19.8042 15.0208 19.4125 15.4125C19.0208 15.8042 18.55 16 18 16H2ZM10 9L2 4V14H18V4L10 9ZM10 7L18 2H2L10 7ZM2 4V2V14V4Z";

    // embedded via the Common assembly's avares uri so it works from this assembly
    private const string InfoIconUri = "avares://RenlaNor.Common/Assets/Icons/Info.svg";

    /// <summary>
    /// Each case fills exactly one icon source and leaves the other empty. For example,
    /// "low_battery" gives the Low-Battery asset at 22 by 12, and a null type gives the info icon
    /// at 22 by 22.
    /// </summary>
    public static NotificationVisual VisualFor(string? type) => type switch
    {
        DeviceConnected => new NotificationVisual("", "avares://RenlaNor.Common/Assets/Icons/Device-Connected.svg", 18, 18),
        DeviceDisconnected => new NotificationVisual("", "avares://RenlaNor.Common/Assets/Icons/Device-Disconnected.svg", 22, 22),
        LowBattery => new NotificationVisual("", "avares://RenlaNor.Common/Assets/Icons/Low-Battery.svg", 22, 12),
        AppUpdate => new NotificationVisual(AppUpdateGlyph, "", 16, 16),
        Contact => new NotificationVisual(ContactGlyph, "", 20, 16),
        _ => new NotificationVisual("", InfoIconUri, 22, 22),
    };

    /// <summary>
    /// IconWidth and IconHeight are the drawn size. The icon comes from whichever of IconData
    /// (glyph path data) or IconUri (avares asset) is non-empty.
    /// </summary>
    public readonly record struct NotificationVisual(string IconData, string IconUri, double IconWidth, double IconHeight);
}
