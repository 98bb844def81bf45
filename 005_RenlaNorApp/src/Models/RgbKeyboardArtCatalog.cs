/*
 * Maps device names to fixed sets of keyboard artwork assets and lets callers fetch or preload
 * them. For looks up a name case-insensitively in a static dictionary and returns null for null,
 * blank or unknown names. PrewarmAsync reuses that lookup: on a hit it calls the artwork's
 * EnsureSourcesAsync, and otherwise it returns an already completed task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenlaNor.App.Models;

/// <summary>
/// Catalog of per-board artwork used by the RGB keyboard device pages, keyed
/// by device name (case-insensitive).
/// </summary>
public static class RgbKeyboardArtCatalog
{
    /// <summary>
    /// Because Dir is const, each Dir + "..." path below is joined at compile time, so every entry
    /// holds a full path under /Assets/Keyboards.
    /// </summary>
    private const string Dir = "/Assets/Keyboards";

    /// <summary>Returns artwork for a device by name, or null for unknown hardware.</summary>
    public static RgbKeyboardArt? For(string deviceName)
        => string.IsNullOrWhiteSpace(deviceName) || !Map.TryGetValue(deviceName, out var art) ? null : art;

    /// <summary>
    /// Warm up a board's assets ahead of time; completes immediately for
    /// unknown devices.
    /// </summary>
    public static Task PrewarmAsync(string deviceName)
        => For(deviceName)?.EnsureSourcesAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Callers look entries up by these keys, so asset file names need not match them, as the T800
    /// entry shows. T800 passes null where the others pass a Legend path, and T-Racer's fourth path
    /// lies outside the Card folder.
    /// </summary>
    private static readonly Dictionary<string, RgbKeyboardArt> Map = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["Raster"] = new(
            Dir + "/PG_Raster_base.svg",
            Dir + "/PG_Raster_keys.svg",
            Dir + "/Glow/Raster.path",
            Dir + "/Card/PG_Raster_card.svg", 1529.288, 701.593,
            Dir + "/Legend/Raster.path",
            "#0f53ff"),

        ["Rampage"] = new(
            Dir + "/PG_Rampage_base.svg",
            Dir + "/PG_Rampage_keys.svg",
            Dir + "/Glow/Rampage.path",
            Dir + "/Card/PG_Rampage_card.svg", 1471.412, 577.563,
            Dir + "/Legend/Rampage.path",
            "#00FF3C"),

       ["Aress"] = new(
           Dir + "/PG_Aress_base.svg",
           Dir + "/PG_Aress_keys.svg",
           Dir + "/Glow/Aress.path",
           Dir + "/Card/PG_Aress_card.svg",
           1510.5, 487.3,
           Dir + "/Legend/Aress.path",
           "#e63c3c"),

        ["Cyrex"] = new(
            Dir + "/PG_Cyrex_base.svg",
            Dir + "/PG_Cyrex_keys.svg",
            Dir + "/Glow/Cyrex.path",
            Dir + "/Card/PG_Cyrex_card.svg",
            1472.469, 480.666,
            Dir + "/Legend/Cyrex.path",
            "#e63c3c"),

        ["T800"] = new(
            Dir + "/PG_T801_base.svg",
            Dir + "/PG_T801_keys.svg",
            Dir + "/Glow/T800.path",
            Dir + "/Card/PG_T801_card.svg",
            1742d, 600d,
            null,
            "#0f53ff"),

        ["T-Racer"] = new(
            Dir + "/PG_T-Racer_base.svg",
            Dir + "/PG_T-Racer_keys.svg",
            Dir + "/Glow/T-Racer.path",
            Dir + "/PG_Keyboard_RGB-off_T-Racer_black.svg",
            1595.294, 689.31,
            Dir + "/Legend/T-Racer.path",
            "#0f53ff")

    };
}
