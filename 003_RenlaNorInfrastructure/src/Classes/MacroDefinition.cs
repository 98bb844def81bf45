namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// A named macro bound to a mouse button.
/// </summary>
public record MacroDefinition(string Name, int RepeatCount, MacroRepeatMode Mode, IReadOnlyList<MacroEvent> Events);
