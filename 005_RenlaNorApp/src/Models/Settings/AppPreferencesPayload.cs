namespace RenlaNor.App.Models.Settings;

/// <summary>
/// Serialized shape of global app preferences: mouse scrolling, pointer
/// timing and global lift-off distance.
/// </summary>
public sealed record AppPreferencesPayload(
    bool ScrollOneScreenAtATime,
    double ScrollLines,
    double DoubleClickSpeed,
    double SleepTimer,
    double GenericLiftOffDistance);
