using System.Text.Json;
using System.Text.Json.Serialization;
using RenlaNor.Common.Contracts;

namespace RenlaNor.Common.Sync.Contracts;

// Answers of the sync API. Each write answers with the row's new opaque updated_at.

/// <summary>A macro as the server keeps it.</summary>
public class MacroDto : MacroCreateRequest
{
    [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
}

public sealed class PresetDto : PresetHeader
{
    /// <summary>Kept as sent by the client that pushed it.</summary>
    [JsonPropertyName("configuration")] public JsonElement Configuration { get; set; }
    [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
}

public sealed class DeviceDto
{
    [JsonPropertyName("vendor_id")] public int VendorId { get; set; }
    [JsonPropertyName("product_id")] public int ProductId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
}

public sealed class NotificationDto
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
    [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;
    [JsonPropertyName("is_read")] public bool IsRead { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
}

/// <summary>Create, update and get of a macro answer alike.</summary>
public class MacroCreateResponse : ApiResponse
{
    [JsonPropertyName("macro")] public MacroDto? Macro { get; set; }
}

public sealed class MacroGetResponse : MacroCreateResponse
{
}

public sealed class MacroListResponse : ApiResponse
{
    [JsonPropertyName("macros")] public List<MacroDto>? Macros { get; set; }
}

/// <summary>Create, update and get of a preset answer alike.</summary>
public class PresetCreateResponse : ApiResponse
{
    [JsonPropertyName("preset")] public PresetDto? Preset { get; set; }
}

public sealed class PresetGetResponse : PresetCreateResponse
{
}

public sealed class PresetListResponse : ApiResponse
{
    [JsonPropertyName("presets")] public List<PresetDto>? Presets { get; set; }
}

/// <summary>Answer of a write that issues a new <c>updated_at</c>.</summary>
public class PreferencesUpdateResponse : ApiResponse
{
    [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
}

public sealed class PreferencesGetResponse : ApiResponse
{
    /// <summary>Keys are the App's preference names, kept as sent.</summary>
    [JsonPropertyName("preferences")] public Dictionary<string, JsonElement>? Preferences { get; set; }
    [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
}

public sealed class DeviceStateUpdateResponse : PreferencesUpdateResponse
{
}

public sealed class DeviceStateGetResponse : ApiResponse
{
    [JsonPropertyName("active_preset_uid")] public string? ActivePresetUid { get; set; }
    [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
}

public sealed class DeviceListResponse : ApiResponse
{
    [JsonPropertyName("devices")] public List<DeviceDto>? Devices { get; set; }
}

public sealed class NotificationAddResponse : ApiResponse
{
    [JsonPropertyName("notification")] public NotificationDto? Notification { get; set; }
}

public sealed class NotificationListResponse : ApiResponse
{
    [JsonPropertyName("notifications")] public List<NotificationDto>? Notifications { get; set; }
}
