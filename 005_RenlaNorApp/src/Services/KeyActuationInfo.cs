using System.Collections.ObjectModel;

namespace RenlaNor.App.Services;

/// <summary>
/// Typed copy of a keyboard's per-key actuation / rapid-trigger capability, static depth,
/// and key settings bundle.
/// </summary>
/// <param name="Supported"><see langword="true"/> when the board exposes key actuation settings.</param>
/// <param name="PressCentiMm">Current global press (actuation) travel, hundredths of a millimetre (selected settings owner).</param>
/// <param name="ReleaseCentiMm">Current global release (de-actuation) travel, hundredths of a millimetre (selected settings owner).</param>
/// <param name="RapidTrigger">True when global rapid trigger is enabled for the selected settings owner.</param>
/// <param name="QuickPressCentiMm">Current global Quick Actuation press travel, hundredths of a millimetre.</param>
/// <param name="QuickReleaseCentiMm">Current global Quick Release press travel, hundredths of a millimetre.</param>
/// <param name="PressMinCentiMm">Lower bound of supported press depth.</param>
/// <param name="PressMaxCentiMm">Upper bound of supported press depth.</param>
/// <param name="RtMinCentiMm">Lower bound of supported RT sensitivity.</param>
/// <param name="RtMaxCentiMm">Upper bound of supported RT sensitivity.</param>
/// <param name="StepMicrometres">Step granularity in micrometres.</param>
/// <param name="DefaultPressCentiMm">Firmware default press travel, hundredths of a millimetre.</param>
/// <param name="DefaultReleaseCentiMm">Firmware default release travel, hundredths of a millimetre.</param>
/// <param name="DefaultRapidTrigger">Firmware default rapid trigger state.</param>
/// <param name="DefaultQuickPressCentiMm">Firmware default Quick Actuation press travel, hundredths of a millimetre.</param>
/// <param name="DefaultQuickReleaseCentiMm">Firmware default Quick Release press travel, hundredths of a millimetre.</param>
public sealed record KeyActuationInfo(
    bool Supported,
    int PressCentiMm,
    int ReleaseCentiMm,
    bool RapidTrigger,
    int QuickPressCentiMm,
    int QuickReleaseCentiMm,
    int PressMinCentiMm,
    int PressMaxCentiMm,
    int RtMinCentiMm,
    int RtMaxCentiMm,
    int StepMicrometres,
    int DefaultPressCentiMm,
    int DefaultReleaseCentiMm,
    bool DefaultRapidTrigger,
    int DefaultQuickPressCentiMm,
    int DefaultQuickReleaseCentiMm)
{
    /// <summary>
    /// Per-key override state, indexed by key id. Defaults to empty.
    /// </summary>
    public IReadOnlyDictionary<int, KeyActuationKeyValues> PerKeyValues { get; init; } =
        ReadOnlyDictionary<int, KeyActuationKeyValues>.Empty;
}
