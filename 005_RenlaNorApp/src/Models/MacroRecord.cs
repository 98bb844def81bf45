namespace RenlaNor.App.Models;

/// <summary>
/// A saved macro: its name, repeat settings, recorded events and sync identity.
/// </summary>
public sealed class MacroRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int RepeatCount { get; set; }
    public MacroRepeatMode Mode { get; set; }
    public string Uid { get; set; } = string.Empty;
    /// <summary>Null until the macro has reached the server.</summary>
    public string? ServerUpdatedAt { get; set; }
    public bool IsDirty { get; set; }
    public long LocalRev { get; set; }
    public List<MacroEventRecord> Events { get; set; } = [];
}

/// <summary>One key press or release of a macro, with the delay before it.</summary>
public sealed class MacroEventRecord
{
    public byte KeyCode { get; set; }
    public bool IsPress { get; set; }
    public int DelayMs { get; set; }
}
