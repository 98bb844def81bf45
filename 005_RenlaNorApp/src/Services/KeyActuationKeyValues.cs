namespace RenlaNor.App.Services;

/// <summary>
/// One key's actuation override, in hundredths of a millimetre.
/// </summary>
public sealed record KeyActuationKeyValues(int PressCentiMm, int ReleaseCentiMm, bool RapidTrigger,
    int QuickPressCentiMm, int QuickReleaseCentiMm);
