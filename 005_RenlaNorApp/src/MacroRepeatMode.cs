namespace RenlaNor.App;

/// <summary>
/// How a saved macro plays. Declared in RenlaNor.App so that it outranks the wire enum of the same
/// name that RenlaNor.GrpcDependencies.Device brings in with a using. The numbers are the wire
/// values (Macro_PlayCount = 0, Macro_WhileHeld = 2); they are stored and synced.
/// </summary>
public enum MacroRepeatMode
{
    Continuous = 0,
    UntilReleased = 2,
}
