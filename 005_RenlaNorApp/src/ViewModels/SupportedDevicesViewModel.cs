using RenlaNor.App.Models;

namespace RenlaNor.App.ViewModels;

/// <summary>One supported product on the Supported Devices screen.</summary>
public sealed record SupportedDeviceItem(string Name, string ImageUri, bool IsActive, bool IsPngFallback);

/// <summary>
/// The products the App supports, by kind, with the card art the App ships for them.
/// </summary>
public sealed class SupportedDevicesViewModel : ViewModelBase
{
    private const string AssetRoot = "avares://RenlaNor.App";

    public IReadOnlyList<SupportedDeviceItem> MiceItems { get; } =
    [
        new("Taipan", AssetRoot + "/Assets/Mice/Taipan.png", true, true),
    ];

    public IReadOnlyList<SupportedDeviceItem> KeyboardItems { get; } =
        new[] { "Raster", "Rampage", "Aress", "Cyrex", "T800", "T-Racer" }
            .Where(name => RgbKeyboardArtCatalog.For(name) is not null)
            .Select(name => new SupportedDeviceItem(name, RgbKeyboardArtCatalog.For(name)!.CardSvgUri, true, false))
            .ToList();

    public IReadOnlyList<SupportedDeviceItem> HeadsetItems { get; } =
        DeviceGlowArtCatalog.ArtworkPaths
            .Select(path => new SupportedDeviceItem(Path.GetFileNameWithoutExtension(path).Replace("-Vector", string.Empty),
                AssetRoot + path, true, false))
            .ToList();
}
