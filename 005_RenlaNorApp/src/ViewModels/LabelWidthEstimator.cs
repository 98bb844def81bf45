namespace RenlaNor.App.ViewModels;

/// <summary>
/// Rough width estimation for keycap labels (and for deciding which labels need
/// abbreviating at all).
///
/// Labels are estimated at ~8px per character and 4.5px per space at fontSize 16.
/// </summary>
internal static class LabelWidthEstimator
{
    /// <summary>
    /// The base font size the per-character constants are measured at.
    /// </summary>
    internal const double BaselineFontSize = 16;

    /// <summary>
    /// Applies to every non-space char, including tabs and wide glyphs, so this can fall short.
    /// EstimateUpperBound charges 14 for spaces too.
    /// </summary>
    private const double CharacterWidth = 8;
    private const double SpaceWidth = 4.5;

    /// <summary>
    /// Width assumed for the widest glyph.
    /// </summary>
    private const double WidestCharacterWidth = 14;

    /// <summary>
    /// Estimated pixel width of the label at <see cref="BaselineFontSize"/>.
    /// </summary>
    internal static double Estimate(string label)
    {
        // "Esc Key" gives 6 × 8 + 4.5 = 52.5, or about 39.4 at fontSize 12. An empty label gives
        // 0.
        double width = 0;
        foreach (char ch in label)
            width += ch == ' ' ? SpaceWidth : CharacterWidth;
        return width;
    }

    /// <summary>
    /// Estimated pixel width of the label at the given font size.
    /// </summary>
    internal static double Estimate(string label, double fontSize) =>
        Estimate(label) * (fontSize / BaselineFontSize);

    /// <summary>
    /// A pessimistic estimate: assumes every character the size of the widest
    /// one. Use this wherever a label MUST fit, so fonts whose glyphs run wider
    /// than <see cref="CharacterWidth"/> can never slip past the estimate.
    /// </summary>
    internal static double EstimateUpperBound(string label, double fontSize) =>
        label.Length * WidestCharacterWidth * (fontSize / BaselineFontSize);
}
