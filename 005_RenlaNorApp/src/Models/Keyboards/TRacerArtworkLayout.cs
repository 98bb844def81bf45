namespace RenlaNor.App.Models.Keyboards;

/// <summary>
/// Hand-measured key rectangles for the bundled T-Racer keyboard artwork, in the
/// artwork's view-box coordinate space.
///
/// If the artwork asset is replaced, the view box and every rectangle must be
/// re-measured against the new file.
/// </summary>
public static class TRacerArtworkLayout
{
    /// <summary>The artwork view-box width.</summary>
    public const double ViewBoxWidth = 1595.294;

    /// <summary>The artwork view-box height.</summary>
    public const double ViewBoxHeight = 689.31;

    // Keys, in artwork order, row by row.
    public static IReadOnlyDictionary<string, RasterKeyBounds> Layout { get; } =
        new Dictionary<string, RasterKeyBounds>
        {
            { "Escape", new RasterKeyBounds(99.217, 56.463, 85.32, 88.875) },
            { "F1", new RasterKeyBounds(211.792, 55.278, 85.32, 86.505) },
            { "F2", new RasterKeyBounds(303.037, 55.278, 84.135, 86.505) },
            { "F3", new RasterKeyBounds(394.282, 55.278, 84.135, 86.505) },
            { "F4", new RasterKeyBounds(485.527, 55.278, 82.950, 86.505) },
            { "F5", new RasterKeyBounds(595.732, 54.093, 84.135, 90.060) },
            { "F6", new RasterKeyBounds(685.792, 54.093, 85.320, 90.060) },
            { "F7", new RasterKeyBounds(777.037, 54.093, 84.135, 90.060) },
            { "F8", new RasterKeyBounds(867.097, 54.093, 85.320, 90.060) },
            { "F9", new RasterKeyBounds(978.487, 56.463, 84.135, 86.505) },
            { "F10", new RasterKeyBounds(1069.732, 56.463, 82.950, 86.505) },
            { "F11", new RasterKeyBounds(1159.792, 56.463, 84.135, 86.505) },
            { "F12", new RasterKeyBounds(1251.037, 56.463, 84.135, 87.690) },
            { "PrintScreen", new RasterKeyBounds(1370.722, 56.463, 85.320, 86.505) },

            { "Grave", new RasterKeyBounds(99.217, 170.223, 85.320, 87.690) },
            { "1", new RasterKeyBounds(189.277, 170.223, 85.320, 87.690) },
            { "2", new RasterKeyBounds(280.522, 170.223, 84.135, 87.690) },
            { "3", new RasterKeyBounds(370.582, 170.223, 85.320, 87.690) },
            { "4", new RasterKeyBounds(461.827, 170.223, 84.135, 87.690) },
            { "5", new RasterKeyBounds(551.887, 170.223, 85.320, 87.690) },
            { "6", new RasterKeyBounds(641.947, 171.408, 85.320, 86.505) },
            { "7", new RasterKeyBounds(733.192, 171.408, 84.135, 86.505) },
            { "8", new RasterKeyBounds(823.252, 171.408, 85.320, 86.505) },
            { "9", new RasterKeyBounds(913.312, 171.408, 85.320, 86.505) },
            { "0", new RasterKeyBounds(1004.557, 171.408, 85.320, 86.505) },
            { "Minus", new RasterKeyBounds(1094.617, 171.408, 85.320, 87.690) },
            { "Equal", new RasterKeyBounds(1185.862, 171.408, 84.135, 87.690) },
            { "Backspace", new RasterKeyBounds(1277.107, 171.408, 175.380, 87.690) },
            { "Del", new RasterKeyBounds(1461.967, 172.593, 84.135, 86.505) },

            { "Tab", new RasterKeyBounds(100.402, 263.838, 130.350, 87.690) },
            { "Q", new RasterKeyBounds(234.307, 263.838, 85.320, 86.505) },
            { "W", new RasterKeyBounds(325.552, 263.838, 84.135, 86.505) },
            { "E", new RasterKeyBounds(415.612, 263.838, 85.320, 86.505) },
            { "R", new RasterKeyBounds(506.857, 265.023, 84.135, 86.505) },
            { "T", new RasterKeyBounds(596.917, 265.023, 85.320, 86.505) },
            { "Y", new RasterKeyBounds(686.977, 265.023, 85.320, 86.505) },
            { "U", new RasterKeyBounds(778.222, 265.023, 85.320, 86.505) },
            { "I", new RasterKeyBounds(868.282, 265.023, 85.320, 86.505) },
            { "O", new RasterKeyBounds(959.527, 265.023, 85.320, 86.505) },
            { "P", new RasterKeyBounds(1049.587, 265.023, 85.320, 86.505) },
            { "LeftBracket", new RasterKeyBounds(1139.647, 265.023, 85.320, 86.505) },
            { "RightBracket", new RasterKeyBounds(1230.892, 265.023, 84.135, 87.690) },
            { "Backslash", new RasterKeyBounds(1320.952, 266.208, 130.350, 86.505) },
            { "PgUp", new RasterKeyBounds(1461.967, 266.208, 84.135, 86.505) },

            { "CapsLock", new RasterKeyBounds(100.402, 357.453, 152.865, 86.505) },
            { "A", new RasterKeyBounds(258.007, 357.453, 84.135, 86.505) },
            { "S", new RasterKeyBounds(348.067, 357.453, 84.135, 86.505) },
            { "D", new RasterKeyBounds(439.312, 357.453, 84.135, 86.505) },
            { "F", new RasterKeyBounds(529.372, 357.453, 84.135, 86.505) },
            { "G", new RasterKeyBounds(619.432, 357.453, 85.320, 86.505) },
            { "H", new RasterKeyBounds(710.677, 358.638, 84.135, 85.320) },
            { "J", new RasterKeyBounds(800.737, 358.638, 84.135, 86.505) },
            { "K", new RasterKeyBounds(891.982, 358.638, 82.950, 86.505) },
            { "L", new RasterKeyBounds(982.042, 358.638, 84.135, 86.505) },
            { "Semicolon", new RasterKeyBounds(1072.102, 358.638, 84.135, 86.505) },
            { "Apostrophe", new RasterKeyBounds(1163.347, 358.638, 84.135, 86.505) },
            { "Enter", new RasterKeyBounds(1254.592, 358.638, 197.895, 86.505) },
            { "PgDn", new RasterKeyBounds(1461.967, 358.638, 84.135, 86.505) },

            { "LeftShift", new RasterKeyBounds(100.402, 449.883, 196.710, 86.505) },
            { "Z", new RasterKeyBounds(303.037, 451.068, 84.135, 86.505) },
            { "X", new RasterKeyBounds(393.097, 451.068, 85.320, 86.505) },
            { "C", new RasterKeyBounds(484.342, 451.068, 84.135, 86.505) },
            { "V", new RasterKeyBounds(574.402, 451.068, 84.135, 86.505) },
            { "B", new RasterKeyBounds(664.462, 451.068, 85.320, 86.505) },
            { "N", new RasterKeyBounds(755.707, 452.253, 84.135, 85.320) },
            { "M", new RasterKeyBounds(845.767, 452.253, 84.135, 86.505) },
            { "Comma", new RasterKeyBounds(937.012, 452.253, 82.950, 86.505) },
            { "Period", new RasterKeyBounds(1027.072, 452.253, 84.135, 86.505) },
            { "Slash", new RasterKeyBounds(1118.317, 452.253, 82.950, 86.505) },
            { "RightShift", new RasterKeyBounds(1209.562, 451.068, 152.865, 87.690) },
            { "Up", new RasterKeyBounds(1369.537, 453.438, 82.950, 87.690) },
            { "End", new RasterKeyBounds(1461.967, 452.253, 84.135, 86.505) },

            { "LeftCtrl", new RasterKeyBounds(100.402, 543.498, 106.650, 86.505) },
            { "Win", new RasterKeyBounds(212.977, 543.498, 106.650, 86.505) },
            { "LeftAlt", new RasterKeyBounds(325.552, 543.498, 106.650, 86.505) },
            { "Space", new RasterKeyBounds(439.312, 542.313, 560.505, 88.875) },
            { "RightAlt", new RasterKeyBounds(1005.742, 543.498, 112.575, 87.690) },
            { "Left", new RasterKeyBounds(1278.292, 545.868, 84.135, 87.690) },
            { "Down", new RasterKeyBounds(1368.352, 545.868, 84.135, 87.690) },
            { "Right", new RasterKeyBounds(1459.597, 547.053, 84.135, 86.505) }
        };
}
