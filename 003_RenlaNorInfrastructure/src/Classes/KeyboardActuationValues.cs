namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// Travel settings of a key, distances in hundredths of a millimetre.
/// </summary>
public record KeyboardActuationValues(
    int PressCentiMm,
    int ReleaseCentiMm,
    bool RapidTrigger,
    int QuickPressCentiMm,
    int QuickReleaseCentiMm);

/// <summary>
/// The ranges the board accepts, its step size in micrometres and its factory values.
/// </summary>
public record KeyboardActuationLimits(
    int PressMinCentiMm,
    int PressMaxCentiMm,
    int RtMinCentiMm,
    int RtMaxCentiMm,
    int StepMicrometres,
    KeyboardActuationValues Defaults);

/// <summary>
/// The board-wide values with their limits, and every key's own values by slot.
/// </summary>
public record KeyboardActuationState(KeyboardActuationValues Values, KeyboardActuationLimits Limits)
{
    public IReadOnlyDictionary<int, KeyboardActuationValues> PerKeyValues { get; init; } =
        new Dictionary<int, KeyboardActuationValues>();
}
