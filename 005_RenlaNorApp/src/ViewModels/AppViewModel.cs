/*
 * Describes where device hotspot buttons and their targets are placed, and a device card view
 * model that adds a connection icon.
 */
namespace RenlaNor.App.ViewModels;

public sealed record class DeviceHotspotInfo(
    string Id,
    double ButtonX,
    double ButtonY,
    double TargetX,
    double TargetY,
    string LabelSide,
    bool Disabled);
public class DoubleCardViewModel : DeviceCardViewModel
{
    public string? ConnectionIcon { get; set; }
}
