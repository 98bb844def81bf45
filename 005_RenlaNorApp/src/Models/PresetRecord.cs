namespace RenlaNor.App.Models;

/// <summary>
/// A saved preset row; its configuration lives in the preset_* snapshot tables.
/// </summary>
public sealed class PresetRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public string Uid { get; set; } = string.Empty;
    /// <summary>Null until the preset has reached the server.</summary>
    public string? ServerUpdatedAt { get; set; }
    public string OwnerKind { get; set; } = string.Empty;
    public string OwnerId { get; set; } = string.Empty;
    public bool IsDirty { get; set; }
    public long LocalRev { get; set; }
}
