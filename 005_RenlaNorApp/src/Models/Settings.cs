using System.Collections.Generic;

namespace RenlaNor.App.Models
{
    /// <summary>
    /// A single actuation entry. <see cref="Slot"/> is the key slot, or
    /// <see cref="AllKeysSlot"/> for the "all keys" entry. All trigger positions are in
    /// centi-millimetres.
    /// </summary>
    public sealed record ActuationRecord(int Slot, int PressCentiMm, int ReleaseCentiMm,
        bool RapidTrigger, int QuickPressCentiMm, int QuickReleaseCentiMm)
    {
        /// <summary>
        /// Slot holds both key numbers and this marker in one int, so no real key slot may be -1;
        /// an entry using it covers every key rather than one.
        /// </summary>
        public const int AllKeysSlot = -1;
    }

    /// <summary>
    /// One stacked glow shape: a geometry string plus its blur and stroke widths.
    /// </summary>
    public sealed record DeviceGlowLayer(string Geometry, double BlurRadius, double StrokeThickness);

    /// <summary>
    /// A complete glow silhouette for one body: a canvas size plus the layer stack painted
    /// behind and the stack painted over.
    /// </summary>
    public sealed record DeviceGlowArt(double CanvasWidth, double CanvasHeight,
        IReadOnlyList<DeviceGlowLayer> LayersBehind, IReadOnlyList<DeviceGlowLayer> LayersOver);
}
