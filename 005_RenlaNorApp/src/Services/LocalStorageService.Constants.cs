using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace RenlaNor.App.Services;

/// <summary>
/// SQLite-backed local cache.
/// </summary>
public sealed partial class LocalStorageService : IDisposable
{
    // table, key column, fields synced as one row
    private static readonly (string Table, string KeyColumn, string Fields)[] SettingsBucketTables =
    {
        ("device_rgb", "", "is_enabled, selected_effect"),
        ("device_rgb_effect", "effect_key", "hex, brightness, speed, is_rainbow"),
        ("device_settings", "key", "value"),
        ("device_actuation", "slot", "press_centi_mm, release_centi_mm, rapid_trigger, "
                                   + "quick_press_centi_mm, quick_release_centi_mm"),
        ("device_extended_keys", "slot1", "mode, slot2, priority, time_ms, hold_type, hold_code1, "
                                         + "hold_code2, tap_type, tap_code1, tap_code2"),
        ("button_bindings", "button", "action, macro_id"),
        ("key_bindings", "phys_scancode", "type_byte, bitmask, target_code"),
        ("key_macro_bindings", "matrix_index", "macro_id"),
        ("device_applied_preset", "", "preset_id"),
    };

    // child tables keyed by a locally assigned id
    private static readonly string[] SettingsBucketSurrogateKeyTables = { "presets", "macros" };

    // domain-bound entropy: a blob copied out of a .db can't be decrypted off-machine, and
    // other apps running as the same user can't read it without knowing this constant
    private static readonly byte[] SavedTokenEntropy =
        Encoding.UTF8.GetBytes("RenlaNor.saved_auth.v1");

}
