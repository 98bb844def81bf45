using System.Text.Json;
using Microsoft.Extensions.Logging;
using RenlaNor.App.Models;

namespace RenlaNor.App.Services;

/// <summary>
/// Writes the configuration inside a downloaded preset pull into the preset's local SQLite settings. Each section of the payload maps
/// back to the row shapes the <c>InsertPresetXxx</c> helpers expect.
///
/// Every item is read by hand from a <see cref="JsonElement"/> and validated (missing field, wrong type, out of range), and every section
/// runs in its own try/catch - a single section that faults is skipped (and logged), it never strands the rest of the preset or aborts
/// the download. The parser takes the payload as an object and never trusts its shape.
/// </summary>
public sealed class PresetConfigurationApplier
{
    private readonly LocalStorageService _storage;
    private readonly ILogger<PresetConfigurationApplier>? _logger;

    /// <summary>
    /// The type byte of a keyboard-output code in an Extended Keys entry.
    /// </summary>
    private const int KeyboardRecordType = 0x10;

    /// <summary>
    /// The logger is optional; see the fault handling in ApplySection.
    /// </summary>
    public PresetConfigurationApplier(LocalStorageService storage, ILogger<PresetConfigurationApplier>? logger = null)
    {
        _storage = storage;
        _logger = logger;
    }

    /// <summary>
    /// Replaces the preset's <paramref name="configuration"/>-derived local settings.
    /// A section that faults is skipped (and logged) so the remaining sections still apply; see the type doc.
    /// </summary>
    /// <param name="presetId">The downloaded preset's local id - the same id the inserts attach the config to.</param>
    /// <param name="configuration">The preset's <c>configuration</c> object; anything that is not an object is a no-op.</param>
    /// <param name="macroIdsByUid">The downloaded macros' server uid -> locally-assigned macro id, so a binding can be
    /// re-pointed at the local macro copy it names.</param>
    public void Apply(int presetId, JsonElement configuration, IReadOnlyDictionary<string, int> macroIdsByUid)
    {
        // A null, array or scalar configuration writes nothing at all.
        if (configuration.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // Each section builds its rows first and inserts them last. A fault while reading a
        // section therefore writes nothing for it, and the later sections still run.
        ApplySection(presetId, "rgb", () => ApplyRgb(presetId, configuration));
        ApplySection(presetId, "settings", () => ApplySettings(presetId, configuration));
        ApplySection(presetId, "actuation", () => ApplyActuation(presetId, configuration));
        ApplySection(presetId, "extended_keys", () => ApplyExtendedKeys(presetId, configuration));
        ApplySection(presetId, "key_bindings", () => ApplyKeyBindings(presetId, configuration));
        ApplySection(presetId, "button_bindings", () => ApplyButtonBindings(presetId, configuration, macroIdsByUid));
        ApplySection(presetId, "key_macro_bindings", () => ApplyKeyMacroBindings(presetId, configuration, macroIdsByUid));
    }

    private void ApplySection(int presetId, string section, Action apply)
    {
        try
        {
            apply();
        }
        catch (Exception ex)
        {
            // Faults from the storage inserts are caught here too. Without a logger they are
            // swallowed silently.
            _logger?.LogWarning(ex, "Sign-in pull: section '{Section}' of preset {PresetId} faulted and was skipped; the rest of the preset still applied.",
                section, presetId);
        }
    }

    /// <summary>
    /// The RGB block: the enabled flag, the selected effect and the parameterised effect rows. The rows are read by hand, one per
    /// effect key, and inserted with <see cref="LocalStorageService.InsertPresetRgbState"/>.
    /// </summary>
    private void ApplyRgb(int presetId, JsonElement configuration)
    {
        if (!configuration.TryGetProperty("rgb", out var rgb) || rgb.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // The first entry for an effect key wins. Later duplicates, and entries with a missing or
        // empty key, are dropped.
        var records = new List<RgbEffectRecord>();
        var seenEffectKeys = new HashSet<string>();

        if (rgb.TryGetProperty("effects", out var effects) && effects.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in effects.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var effectKey = GetString(item, "effect_key");
                if (effectKey is null || effectKey.Length == 0 || !seenEffectKeys.Add(effectKey))
                {
                    continue;
                }
                records.Add(new RgbEffectRecord
                {
                    EffectKey = effectKey,
                    Hex = GetString(item, "hex") ?? string.Empty,
                    Brightness = GetDouble(item, "brightness") ?? 0,
                    Speed = GetDouble(item, "speed") ?? 0,
                    IsRainbow = GetBool(item, "is_rainbow") ?? false,
                });
            }
        }

        // Unlike the other sections, this insert runs even with no effect rows, so the flag and
        // selected effect are written whenever "rgb" is an object. A missing is_enabled counts as
        // enabled.
        _storage.InsertPresetRgbState(
            presetId,
            GetBool(rgb, "is_enabled") ?? true,
            GetString(rgb, "selected_effect") ?? string.Empty,
            records);
    }

    /// <summary>
    /// The Settings block: the preset's slider values, keyed by setting key. Each present value is written as a preset row; a setting
    /// absent from the payload is omitted. Only numeric values apply.
    /// </summary>
    private void ApplySettings(int presetId, JsonElement configuration)
    {
        if (!configuration.TryGetProperty("settings", out var settings) || settings.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var values = new List<(string Key, double Value)>();
        foreach (var property in settings.EnumerateObject())
        {
            // Only JSON numbers count. A string such as "5" is dropped and no error is raised.
            if (property.Value.ValueKind == JsonValueKind.Number)
            {
                values.Add((property.Name, property.Value.GetDouble()));
            }
        }

        // Nothing is written when no numeric value was found.
        if (values.Count > 0)
        {
            _storage.InsertPresetSettings(presetId, values);
        }
    }

    /// <summary>
    /// The per-key actuation points, one row per slot, with each field the payload omits falling back to zero.
    /// </summary>
    private void ApplyActuation(int presetId, JsonElement configuration)
    {
        if (!configuration.TryGetProperty("actuation", out var actuation) || actuation.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var records = new List<ActuationRecord>();
        var seenSlots = new HashSet<int>();

        foreach (var item in actuation.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // The first row for a slot wins. A row without an integer slot is dropped, while its
            // other missing fields fall back to zero.
            if (GetInt(item, "slot") is not { } slot || !seenSlots.Add(slot))
            {
                continue;
            }

            records.Add(new ActuationRecord(
                slot,
                GetInt(item, "press_centi_mm") ?? 0,
                GetInt(item, "release_centi_mm") ?? 0,
                GetBool(item, "rapid_trigger") ?? false,
                GetInt(item, "quick_press_centi_mm") ?? 0,
                GetInt(item, "quick_release_centi_mm") ?? 0));
        }

        if (records.Count > 0)
        {
            _storage.InsertPresetActuation(presetId, records);
        }
    }

    /// <summary>
    /// The Extended Keys entries. Read by hand and validated (mode, slots, priority, time bounds - including the keyboard-output-only
    /// rules on the Mod-Tap and Toggle entries), normalised so the stored entry is well-formed, and no slot is used by two entries. The payload
    /// stores each code as the decoded <c>{type_byte, code1, code2}</c> object.
    /// </summary>
    private void ApplyExtendedKeys(int presetId, JsonElement configuration)
    {
        if (!configuration.TryGetProperty("extended_keys", out var extendedKeys) || extendedKeys.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var records = new List<ExtendedKeyRecord>();
        var seenSlots = new HashSet<int>();

        foreach (var item in extendedKeys.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // Slot 1 is always required (and >= 0); slot 2 is mode-dependent - a single-key entry has none (-1), and a pair needs a
            // second key that differs from the first.
            if (GetInt(item, "mode") is not { } mode ||
                GetInt(item, "slot1") is not { } slot1 || slot1 < 0)
            {
                continue;
            }

            // A mode that is neither pair nor single-key is skipped.
            if (!ExtendedKeyMode.IsPair(mode) && !ExtendedKeyMode.IsSingleKey(mode))
            {
                continue;
            }

            // A Rapid Snap pair reserves the priority as 0, so it is read but not range-gated here.
            var priority = GetInt(item, "priority") ?? 0;
            if (mode == ExtendedKeyMode.Socd && !SocdPriority.IsDefined(priority))
            {
                continue;
            }

            // Both time-bound modes validate the time.
            var timeMs = GetInt(item, "time_ms") ?? 0;

            var holdKey = GetCode(item, "hold_key");

            // Mod-Tap validates both codes as keyboard outputs.
            var tapKey = GetCode(item, "tap_key");
            // Mod-Tap needs a defined time and two keyboard-output codes. Toggle
            // needs a defined time, a keyboard-output hold code and no tap code.
            if (mode == ExtendedKeyMode.ModTap)
            {
                if (!ExtendedKeyTime.IsDefined(timeMs) || !IsKeyboardOutput(holdKey) || !IsKeyboardOutput(tapKey))
                {
                    continue;
                }
            }
            else if (mode == ExtendedKeyMode.Toggle && (!ExtendedKeyTime.IsDefined(timeMs) || !IsKeyboardOutput(holdKey) || !tapKey.IsNone))
            {
                continue;
            }

            // A missing slot2 reads as -1. That satisfies single-key modes but fails the pair
            // check below.
            var slot2 = GetInt(item, "slot2") ?? ExtendedKeyRecord.NoSlot;
            if (ExtendedKeyMode.IsSingleKey(mode) && (slot2 != ExtendedKeyRecord.NoSlot || priority != 0))
            {
                continue;
            }
            if (ExtendedKeyMode.IsPair(mode) && (slot2 < 0 || slot2 == slot1))
            {
                continue;
            }

            // A static pair has no time and no actions; guard the stored copy.
            if (ExtendedKeyMode.IsPair(mode) && (timeMs != 0 || !holdKey.IsNone || !tapKey.IsNone || (mode == ExtendedKeyMode.RapidSnap && priority != 0)))
            {
                continue;
            }

            // Slot clashes are checked on the normalised entry, so the slots that are actually
            // stored are the ones claimed. An entry accepted earlier keeps both of its slots, and
            // any later entry that touches either slot is dropped. For example, after {slot1 3,
            // slot2 7}, an entry with slot1 7 is skipped.
            var normalized = new ExtendedKeyRecord(mode, slot1, slot2, priority, timeMs, holdKey, tapKey).Normalized();
            if (seenSlots.Contains(normalized.Slot1) || (normalized.Slot2 != ExtendedKeyRecord.NoSlot && seenSlots.Contains(normalized.Slot2)))
            {
                continue;
            }

            seenSlots.Add(normalized.Slot1);
            // -1 means "no second slot" and is never put in the set, so single-key entries never
            // clash on it.
            if (normalized.Slot2 != ExtendedKeyRecord.NoSlot)
            {
                seenSlots.Add(normalized.Slot2);
            }
            records.Add(normalized);
        }

        if (records.Count > 0)
        {
            _storage.InsertPresetExtendedKeys(presetId, records);
        }
    }

    /// <summary>
    /// Whether a decoded code is a keyboard-output code: <c>type_byte == 0x10</c>, both code bytes in 0..255, and exactly one of them
    /// non-zero.
    /// </summary>
    private static bool IsKeyboardOutput(ExtendedKeyCodeRecord code) =>
        code.TypeByte == KeyboardRecordType &&
        code.Code1 is >= 0 and <= 255 &&
        code.Code2 is >= 0 and <= 255 &&
        (code.Code1 != 0) != (code.Code2 != 0);

    /// <summary>
    /// Reads one decoded code object (<c>{type_byte, code1, code2}</c>) out of an Extended Keys entry, or <see cref="ExtendedKeyCodeRecord.None"/>
    /// when the member is missing or not an object (the action is then treated as absent).
    /// </summary>
    private static ExtendedKeyCodeRecord GetCode(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var code) || code.ValueKind != JsonValueKind.Object)
        {
            return ExtendedKeyCodeRecord.None;
        }
        // Missing fields inside a present object read as 0. A type byte of 0 never passes the
        // keyboard-output check.
        return new ExtendedKeyCodeRecord(
            GetInt(code, "type_byte") ?? 0,
            GetInt(code, "code1") ?? 0,
            GetInt(code, "code2") ?? 0);
    }

    /// <summary>
    /// The physical-key remap rows. Read by hand (scancode/code/type_byte/bitmask in byte range, one row per scancode).
    /// </summary>
    private void ApplyKeyBindings(int presetId, JsonElement configuration)
    {
        if (!configuration.TryGetProperty("key_bindings", out var keyBindings) || keyBindings.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var records = new List<(byte PhysScancode, byte TypeByte, byte Bitmask, byte TargetCode)>();
        var seenScancodes = new HashSet<byte>();

        foreach (var item in keyBindings.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // A scancode outside 0..255 drops the row. Out-of-range type_byte, bitmask or
            // target_code values do not drop it; they become 0.
            if (GetByte(item, "phys_scancode") is not { } physScancode || !seenScancodes.Add(physScancode))
            {
                continue;
            }

            records.Add((physScancode, GetByte(item, "type_byte") ?? 0, GetByte(item, "bitmask") ?? 0, GetByte(item, "target_code") ?? 0));
        }

        if (records.Count > 0)
        {
            _storage.InsertPresetKeyBindings(presetId, records);
        }
    }

    /// <summary>
    /// The hardware-button bindings, one row per button. A row that names a macro by its server uid has its macro id resolved from the
    /// downloaded set.
    /// </summary>
    private void ApplyButtonBindings(int presetId, JsonElement configuration, IReadOnlyDictionary<string, int> macroIdsByUid)
    {
        if (!configuration.TryGetProperty("button_bindings", out var buttonBindings) || buttonBindings.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var records = new List<(int Button, int Action, int? MacroId)>();
        var seenButtons = new HashSet<int>();

        foreach (var item in buttonBindings.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            if (GetInt(item, "button") is not { } button || !seenButtons.Add(button))
            {
                continue;
            }

            // Unlike key-macro rows, a button row is kept when its macro uid does not resolve; it
            // is stored with a null macro id.
            records.Add((button, GetInt(item, "action") ?? 0, ResolveMacroId(item, macroIdsByUid)));
        }

        if (records.Count > 0)
        {
            _storage.InsertPresetButtonBindings(presetId, records);
        }
    }

    /// <summary>
    /// The key→macro rows, one per matrix index, with the macro re-pointed at its local id.
    /// </summary>
    private void ApplyKeyMacroBindings(int presetId, JsonElement configuration, IReadOnlyDictionary<string, int> macroIdsByUid)
    {
        if (!configuration.TryGetProperty("key_macro_bindings", out var keyMacroBindings) || keyMacroBindings.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var records = new List<(int MatrixIndex, int MacroId)>();
        var seenMatrixIndices = new HashSet<int>();

        foreach (var item in keyMacroBindings.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // The matrix index is claimed only after the macro resolves. An earlier row with an
            // unknown uid therefore does not block a later valid row for the same index.
            if (GetInt(item, "matrix_index") is not { } matrixIndex || ResolveMacroId(item, macroIdsByUid) is not { } macroId || !seenMatrixIndices.Add(matrixIndex))
            {
                continue;
            }

            records.Add((matrixIndex, macroId));
        }

        if (records.Count > 0)
        {
            _storage.InsertPresetKeyMacroBindings(presetId, records);
        }
    }

    /// <summary>Resolves a binding row's <c>macro_uid</c> to the downloaded macro's local id, or <c>null</c> when the row carries no uid
    /// or the uid was not among the downloaded macros.</summary>
    private static int? ResolveMacroId(JsonElement item, IReadOnlyDictionary<string, int> macroIdsByUid)
    {
        // An empty uid is treated the same as no uid.
        return GetString(item, "macro_uid") is { Length: > 0 } uid && macroIdsByUid.TryGetValue(uid, out var id) ? id : null;
    }

    private static string? GetString(JsonElement obj, string name)
    {
        return obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static bool? GetBool(JsonElement obj, string name)
    {
        // Only JSON true/false are accepted. 1 or "true" read as missing.
        return obj.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
    }

    private static double? GetDouble(JsonElement obj, string name)
    {
        return obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;
    }

    private static int? GetInt(JsonElement obj, string name)
    {
        // Fractions and values outside the Int32 range read as missing. For example, 1.5 or
        // 3000000000 give null, so defaults apply, or the row is skipped when the field is its
        // key.
        return obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i) ? i : null;
    }

    private static byte? GetByte(JsonElement obj, string name)
    {
        // 300 and -1 both give null. They are treated as missing, not clamped.
        return GetInt(obj, name) is { } i and >= 0 and <= 255 ? (byte)i : null;
    }
}
