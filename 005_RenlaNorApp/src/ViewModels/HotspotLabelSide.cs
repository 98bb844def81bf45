/*
 * Two-value choice of which side, left or right, a hotspot label sits on.
 */
namespace RenlaNor.App.ViewModels;

public enum HotspotLabelSide
{
    Left,
    Right,
}
