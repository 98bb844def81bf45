/*
 * Holds the key rectangles for the Rampage keyboard artwork, keyed directly by key name rather
 * than by matrix slot, so there is no catalog join as in the Cyrex layout. The names use the same
 * spellings as the first argument of the Cyrex catalog entries, such as "Escape", "D1" and
 * "LeftShift". The table also covers keys the Cyrex catalog does not list: a function row, Insert,
 * Home, Grave, Menu, PrintScreen, ScrollLock and Pause. The ViewBox constants give the extent the
 * rectangles are measured in, and every rectangle ends inside it.
 */
using System.Collections.Generic;

namespace RenlaNor.App.Models.Keyboards
{
    /// <summary>
    /// Per-key rectangles for the Rampage keyboard artwork, keyed by key name,
    /// in the artwork's own coordinate space (<see cref="ViewBoxWidth"/>
    /// × <see cref="ViewBoxHeight"/>).
    /// </summary>
    public static class RampageArtworkLayout
    {
        /// <summary>
        /// Width of the artwork space. Pause is the rightmost key: it starts at 1359.416 and is
        /// 71.832 wide, so it ends at 1431.248. That leaves 40.164 to the right edge against the
        /// 35.936 left margin of Escape.
        /// </summary>
        public const double ViewBoxWidth = 1471.412;
        /// <summary>
        /// Height of the artwork space. The function row starts at 49.482 and the number row at
        /// 145.914, a gap of 96.432. After that, rows step by 76.752. The lowest edge is Space, at
        /// 453.906 plus 71.832, which gives 525.738 and leaves 51.825 below it.
        /// </summary>
        public const double ViewBoxHeight = 577.563;

        /// <summary>
        /// Lookups use the default string comparer, which is ordinal and case-sensitive, so
        /// "escape" finds nothing. The entries are index assignments, so a repeated name would
        /// silently replace the earlier rectangle instead of throwing. Columns mostly step by
        /// 76.752, as from Grave at 35.936 to D1 at 112.688. Up, Space and the three arrow keys sit
        /// 0.984 off their rows' top value, so code that groups rows by an exactly equal top would
        /// separate them. Insert, Home and PageUp are 70.848 tall, while the keys below them are
        /// 71.832.
        /// </summary>
        public static IReadOnlyDictionary<string, RasterKeyBounds> Layout { get; } = new Dictionary<string, RasterKeyBounds>
        {
            ["Escape"] = new RasterKeyBounds(35.936, 49.482, 71.832, 70.848),
            ["F1"] = new RasterKeyBounds(185.504, 49.482, 71.832, 70.848),
            ["F2"] = new RasterKeyBounds(262.256, 49.482, 71.832, 70.848),
            ["F3"] = new RasterKeyBounds(339.008, 49.482, 71.832, 70.848),
            ["F4"] = new RasterKeyBounds(415.76, 49.482, 71.832, 70.848),
            ["F5"] = new RasterKeyBounds(532.856, 49.482, 71.832, 70.848),
            ["F6"] = new RasterKeyBounds(609.608, 49.482, 71.832, 70.848),
            ["F7"] = new RasterKeyBounds(686.36, 49.482, 71.832, 70.848),
            ["F8"] = new RasterKeyBounds(763.112, 49.482, 71.832, 70.848),
            ["F9"] = new RasterKeyBounds(879.224, 49.482, 72.816, 70.848),
            ["F10"] = new RasterKeyBounds(955.976, 49.482, 72.816, 70.848),
            ["F11"] = new RasterKeyBounds(1032.728, 49.482, 71.832, 70.848),
            ["F12"] = new RasterKeyBounds(1109.48, 49.482, 71.832, 70.848),
            ["PrintScreen"] = new RasterKeyBounds(1206.896, 49.482, 71.832, 70.848),
            ["ScrollLock"] = new RasterKeyBounds(1282.664, 49.482, 72.816, 70.848),
            ["Pause"] = new RasterKeyBounds(1359.416, 49.482, 71.832, 70.848),
            ["Grave"] = new RasterKeyBounds(35.936, 145.914, 71.832, 71.832),
            ["D1"] = new RasterKeyBounds(112.688, 145.914, 71.832, 71.832),
            ["D2"] = new RasterKeyBounds(189.44, 145.914, 71.832, 71.832),
            ["D3"] = new RasterKeyBounds(266.192, 145.914, 71.832, 71.832),
            ["D4"] = new RasterKeyBounds(342.944, 145.914, 71.832, 71.832),
            ["D5"] = new RasterKeyBounds(419.696, 145.914, 71.832, 71.832),
            ["D6"] = new RasterKeyBounds(496.448, 145.914, 71.832, 71.832),
            ["D7"] = new RasterKeyBounds(572.216, 145.914, 72.816, 71.832),
            ["D8"] = new RasterKeyBounds(648.968, 145.914, 72.816, 71.832),
            ["D9"] = new RasterKeyBounds(725.72, 145.914, 72.816, 71.832),
            ["D0"] = new RasterKeyBounds(802.472, 145.914, 72.816, 71.832),
            ["Minus"] = new RasterKeyBounds(879.224, 145.914, 72.816, 71.832),
            ["Equal"] = new RasterKeyBounds(955.976, 145.914, 72.816, 71.832),
            ["Backspace"] = new RasterKeyBounds(1032.728, 145.914, 148.584, 71.832),
            ["Insert"] = new RasterKeyBounds(1206.896, 145.914, 71.832, 70.848),
            ["Home"] = new RasterKeyBounds(1282.664, 145.914, 72.816, 70.848),
            ["PageUp"] = new RasterKeyBounds(1359.416, 145.914, 71.832, 70.848),
            ["Tab"] = new RasterKeyBounds(35.936, 222.666, 110.208, 71.832),
            ["Q"] = new RasterKeyBounds(151.064, 222.666, 71.832, 71.832),
            ["W"] = new RasterKeyBounds(227.816, 222.666, 71.832, 71.832),
            ["E"] = new RasterKeyBounds(304.568, 222.666, 71.832, 71.832),
            ["R"] = new RasterKeyBounds(381.32, 222.666, 71.832, 71.832),
            ["T"] = new RasterKeyBounds(458.072, 222.666, 71.832, 71.832),
            ["Y"] = new RasterKeyBounds(534.824, 222.666, 71.832, 71.832),
            ["U"] = new RasterKeyBounds(610.592, 222.666, 72.816, 71.832),
            ["I"] = new RasterKeyBounds(687.344, 222.666, 72.816, 71.832),
            ["O"] = new RasterKeyBounds(764.096, 222.666, 72.816, 71.832),
            ["P"] = new RasterKeyBounds(840.848, 222.666, 72.816, 71.832),
            ["BracketLeft"] = new RasterKeyBounds(917.6, 222.666, 72.816, 71.832),
            ["BracketRight"] = new RasterKeyBounds(994.352, 222.666, 72.816, 71.832),
            ["Backslash"] = new RasterKeyBounds(1071.104, 222.666, 110.208, 71.832),
            ["Delete"] = new RasterKeyBounds(1206.896, 222.666, 71.832, 71.832),
            ["End"] = new RasterKeyBounds(1282.664, 222.666, 72.816, 71.832),
            ["PageDown"] = new RasterKeyBounds(1359.416, 222.666, 71.832, 71.832),
            ["CapsLock"] = new RasterKeyBounds(35.936, 299.418, 128.904, 71.832),
            ["A"] = new RasterKeyBounds(169.76, 299.418, 71.832, 71.832),
            ["S"] = new RasterKeyBounds(246.512, 299.418, 71.832, 71.832),
            ["D"] = new RasterKeyBounds(323.264, 299.418, 71.832, 71.832),
            ["F"] = new RasterKeyBounds(400.016, 299.418, 71.832, 71.832),
            ["G"] = new RasterKeyBounds(476.768, 299.418, 71.832, 71.832),
            ["H"] = new RasterKeyBounds(553.52, 299.418, 71.832, 71.832),
            ["J"] = new RasterKeyBounds(630.272, 299.418, 71.832, 71.832),
            ["K"] = new RasterKeyBounds(707.024, 299.418, 71.832, 71.832),
            ["L"] = new RasterKeyBounds(783.776, 299.418, 71.832, 71.832),
            ["Semicolon"] = new RasterKeyBounds(860.528, 299.418, 71.832, 71.832),
            ["Quote"] = new RasterKeyBounds(937.28, 299.418, 71.832, 71.832),
            ["Enter"] = new RasterKeyBounds(1014.032, 299.418, 167.28, 71.832),
            ["LeftShift"] = new RasterKeyBounds(35.936, 376.17, 167.28, 71.832),
            ["Z"] = new RasterKeyBounds(208.136, 376.17, 71.832, 71.832),
            ["X"] = new RasterKeyBounds(284.888, 376.17, 71.832, 71.832),
            ["C"] = new RasterKeyBounds(361.64, 376.17, 71.832, 71.832),
            ["V"] = new RasterKeyBounds(438.392, 376.17, 71.832, 71.832),
            ["B"] = new RasterKeyBounds(515.144, 376.17, 71.832, 71.832),
            ["N"] = new RasterKeyBounds(591.896, 376.17, 71.832, 71.832),
            ["M"] = new RasterKeyBounds(668.648, 376.17, 71.832, 71.832),
            ["Comma"] = new RasterKeyBounds(745.4, 376.17, 71.832, 71.832),
            ["Period"] = new RasterKeyBounds(822.152, 376.17, 71.832, 71.832),
            ["Slash"] = new RasterKeyBounds(898.904, 376.17, 71.832, 71.832),
            ["RightShift"] = new RasterKeyBounds(975.656, 376.17, 205.656, 71.832),
            ["Up"] = new RasterKeyBounds(1282.664, 375.186, 71.832, 71.832),
            ["LeftCtrl"] = new RasterKeyBounds(35.936, 452.922, 90.528, 71.832),
            ["LeftWin"] = new RasterKeyBounds(132.368, 452.922, 90.528, 71.832),
            ["LeftAlt"] = new RasterKeyBounds(227.816, 452.922, 91.512, 71.832),
            ["Space"] = new RasterKeyBounds(323.264, 453.906, 475.272, 71.832),
            ["RightAlt"] = new RasterKeyBounds(802.472, 452.922, 91.512, 71.832),
            ["Menu"] = new RasterKeyBounds(994.352, 452.922, 91.512, 71.832),
            ["RightCtrl"] = new RasterKeyBounds(1090.784, 452.922, 90.528, 71.832),
            ["Left"] = new RasterKeyBounds(1205.912, 451.938, 71.832, 71.832),
            ["Down"] = new RasterKeyBounds(1282.664, 451.938, 71.832, 71.832),
            ["Right"] = new RasterKeyBounds(1359.416, 451.938, 71.832, 71.832),
        };
    }
}
