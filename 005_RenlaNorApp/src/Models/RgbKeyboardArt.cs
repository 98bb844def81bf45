using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using Svg.Model;

namespace RenlaNor.App.Models;

/// <summary>
/// Vector art for one keyboard: base and keys SVG layers, the card artwork,
/// the key silhouettes used for the glow and the optional legend outlines.
/// </summary>
public sealed record RgbKeyboardArt(
    string BaseSvg,
    string KeysSvg,
    string GlowPathAsset,
    string CardSvg,
    double Width,
    double Height,
    string LegendPathAsset = null,
    string UnlitLegendColor = "#0f53ff")
{
    private Geometry _glow;
    private Geometry _legends;
    private bool _legendsParsed;
    private SvgSource _baseSource;
    private SvgSource _keysSource;
    private Task _sourcesLoad;
    private IBrush _unlitLegendBrush;

    public string CardSvgUri => $"avares://RenlaNor.App{CardSvg}";

    /// <summary>The filled key silhouettes; null when the asset cannot be read.</summary>
    public Geometry Glow
    {
        get
        {
            // Only a parsed geometry is cached. After a failed read the field stays null, so every
            // later access tries the asset again.
            if (_glow is not null)
            {
                return _glow;
            }

            try
            {
                using Stream stream = AssetLoader.Open(new Uri($"avares://RenlaNor.App{GlowPathAsset}"));
                using StreamReader reader = new(stream);
                _glow = Geometry.Parse(reader.ReadToEnd().Trim());
            }
            catch
            {
                _glow = null;
            }

            return _glow;
        }
    }

    /// <summary>The key legends as one path; null when the art has no legends asset
    /// or it cannot be read.</summary>
    public Geometry Legends
    {
        get
        {
            if (_legendsParsed)
            {
                return _legends;
            }

            // The flag is set before the read, so a missing or unreadable legends asset is tried
            // only once and its null result is cached.
            _legendsParsed = true;
            if (string.IsNullOrEmpty(LegendPathAsset))
            {
                return _legends = null;
            }

            try
            {
                using Stream stream = AssetLoader.Open(new Uri($"avares://RenlaNor.App{LegendPathAsset}"));
                using StreamReader reader = new(stream);
                _legends = Geometry.Parse(reader.ReadToEnd().Trim());
            }
            catch
            {
                _legends = null;
            }

            return _legends;
        }
    }

    public bool HasLegends =>
        Legends is not null;

    /// <summary>The base layer &mdash; null until <see cref="EnsureSourcesAsync"/> runs.</summary>
    public SvgSource BaseSource => _baseSource;

    /// <summary>The keys layer &mdash; null until <see cref="EnsureSourcesAsync"/> runs.</summary>
    public SvgSource KeysSource => _keysSource;

    /// <summary>
    /// Loads and parses both layers off the UI thread (cached per art).
    /// </summary>
    public Task EnsureSourcesAsync() =>
        _sourcesLoad ??= LoadSourcesAsync();

    /// <summary>
    /// EnsureSourcesAsync keeps this task after the first call, so later callers share it. A layer
    /// that failed to load stays null and is never loaded again.
    /// </summary>
    private async Task LoadSourcesAsync()
    {
        // The layers load one after the other, so BaseSource can be set while KeysSource is still
        // null.
        _baseSource = await LoadSvgSourceAsync(BaseSvg);
        _keysSource = await LoadSvgSourceAsync(KeysSvg);
    }

    private static async Task<SvgSource> LoadSvgSourceAsync(string assetPath)
    {
        try
        {
            byte[] bytes;
            // The asset is read into memory here, on the caller's thread. Only the parse, which
            // works on that in-memory copy, runs on the thread pool.
            using (Stream stream = AssetLoader.Open(new Uri($"avares://RenlaNor.App{assetPath}")))
            using (MemoryStream buffer = new())
            {
                stream.CopyTo(buffer);
                bytes = buffer.ToArray();
            }

            return await Task.Run(() => SvgSource.LoadFromStream(new MemoryStream(bytes)));
        }
        catch
        {
            // Any failure to open or parse yields a null layer instead of an exception.
            return null;
        }
    }

    /// <summary>The brush for unlit legends, parsed from <see cref="UnlitLegendColor"/>; white when it does not parse.</summary>
    public IBrush UnlitLegendBrush =>
        _unlitLegendBrush ??= Color.TryParse(UnlitLegendColor, out Color color) ? new SolidColorBrush(color) : Brushes.White;
}
