namespace RenlaNor.App.Models;

/// <summary>
/// A stored inbox notification. CreatedAt is local time; ServerId is null until the server has
/// accepted the row.
/// </summary>
public sealed class NotificationRecord
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public string IconData { get; set; } = string.Empty;
    public string IconUri { get; set; } = string.Empty;
    public double IconWidth { get; set; }
    public double IconHeight { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Type { get; set; } = string.Empty;
    public bool IsRead { get; set; }
    public long? ServerId { get; set; }
    public long LocalRev { get; set; }
}
