namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// One macro of a keyboard's library; Index is the device slot it belongs in.
/// </summary>
public record MacroLibraryEntry(int Index, MacroRepeatMode Mode, IReadOnlyList<MacroEvent> Events, int RepeatCount);
