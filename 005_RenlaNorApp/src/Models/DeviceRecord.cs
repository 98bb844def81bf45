namespace RenlaNor.App.Models;

/// <summary>
/// Entry for one connected device: name, configured icon path and render scale.
/// </summary>
public sealed class DeviceRecord
{
    /// <summary>
    /// Zero or less means the record has not yet been given an id; UserSession.UpsertDevice then
    /// assigns one.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string DeviceTypeLabel { get; set; } = "";
    public string CardType { get; set; } = "single";
    public string DeviceKey { get; set; } = "";
    public string? ImagePath { get; set; }
    /// <summary>
    /// Defaults to 0 when the record is left unset.
    /// </summary>
    public double ImageScale { get; set; }
    /// <summary>Battery percent, null when unavailable.</summary>
    public int? BatteryLevel { get; set; }
    /// <summary>
    /// Written through UserSession.SetDeviceLowBatteryBand while holding the session lock. Defaults
    /// to 0.
    /// </summary>
    public int LowBatteryAnnouncedBand { get; set; }
    public string SettingsDeviceKey { get; set; } = "";
    public string? ConnectionIcon { get; set; }

    /// <summary>
    /// Separate from SettingsVendorId and SettingsProductId, which are their own fields.
    /// </summary>
    public int VendorId { get; set; }
    public int ProductId { get; set; }

    public bool MergeTransports { get; set; }
    public int SettingsVendorId { get; set; }
    public int SettingsProductId { get; set; }
}
