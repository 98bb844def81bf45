namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// One macro step: a key going down or up, then the pause before the next step.
/// </summary>
public record MacroEvent(byte KeyCode, bool IsPress, int DelayMs);
