/*
 * Gathers one preset's stored state into a dictionary of sections for export, with snake_case
 * member names on each entry. Build reads every section from LocalStorageService by preset id,
 * then turns each stored record into an anonymous object. Macro references are emitted as UIDs
 * looked up in the caller's map. Ids missing from that map come out as null rather than failing.
 */
using RenlaNor.App.Models;

namespace RenlaNor.App.Services;

public sealed class PresetConfigurationBuilder
{
    /// <summary>
    /// Build reads this flag in two places, so button macro_uid and the key_macro_bindings section
    /// always appear or vanish together.
    /// </summary>
    internal static readonly bool IncludeMacroReferences = true;

    private readonly LocalStorageService _storage;

    public PresetConfigurationBuilder(LocalStorageService storage)
    {
        _storage = storage;
    }

    /// <summary>
    /// macroUidsById is consulted only when IncludeMacroReferences is true. Each storage getter is
    /// called once per build.
    /// </summary>
    public Dictionary<string, object> Build(int presetId, IReadOnlyDictionary<int, string> macroUidsById)
    {
        var persistedRgb = _storage.GetPresetRgbState(presetId);

        var rgbEffects = new List<object>();
        // With no persisted RGB state, effects stays empty and the rgb section falls back to
        // enabled with an empty selected effect.
        if (persistedRgb != null)
        {
#pragma warning disable CS0618
            foreach (var effect in persistedRgb.Effects)
                rgbEffects.Add(new
                {
                    effect_key = effect.EffectKey,
                    hex = effect.Hex,
                    brightness = effect.Brightness,
                    speed = effect.Speed,
                    is_rainbow = effect.IsRainbow
                });
#pragma warning restore CS0618
        }

        var actuation = new List<object>();
        // One entry per stored actuation record. Distance values are copied as stored, with no
        // unit conversion.
        foreach (var a in _storage.GetPresetActuation(presetId))
            actuation.Add(new { slot = a.Slot, press_centi_mm = a.PressCentiMm, release_centi_mm = a.ReleaseCentiMm, rapid_trigger = a.RapidTrigger, quick_press_centi_mm = a.QuickPressCentiMm, quick_release_centi_mm = a.QuickReleaseCentiMm });

        var extendedKeys = new List<object>();
        foreach (var ek in _storage.GetPresetExtendedKeys(presetId))
        {
            // Pair modes carry no separate hold/tap codes.
            bool isPair = ExtendedKeyMode.IsPair(ek.Mode);
            // For pair modes hold_key and tap_key are emitted as null rather than left out, so every
            // entry has the same shape.
            extendedKeys.Add(new
            {
                mode = ek.Mode,
                slot1 = ek.Slot1,
                slot2 = ek.Slot2,
                priority = ek.Priority,
                time_ms = ek.TimeMs,
                hold_key = isPair ? null : SerializeCode(ek.HoldKey),
                tap_key = isPair ? null : SerializeCode(ek.TapKey)
            });
        }
        var keyBindings = new List<object>();
        // The anonymous members take the tuple element names, so renaming these locals changes the
        // emitted member names.
        foreach (var (phys_scancode, type_byte, bitmask, target_code) in _storage.GetPresetKeyBindings(presetId))
            keyBindings.Add(new { phys_scancode, type_byte, bitmask, target_code });

        var buttonBindings = new List<object>();
        foreach (var (b, action, macroId) in _storage.GetPresetButtonBindings(presetId))
        {
            // With macro references off, button bindings drop macro_uid entirely and
            // key_macro_bindings is not emitted.
            if (IncludeMacroReferences)
                buttonBindings.Add(new { button = b, action, macro_uid = ResolveMacroUid(macroId, macroUidsById) });
            else
                buttonBindings.Add(new { button = b, action });
        }

        // The settings section is passed through as whatever object storage returns, not reshaped.
        var cfg = new Dictionary<string, object>
        {
            ["rgb"] = new
            {
                is_enabled = persistedRgb?.IsEnabled ?? true,
                selected_effect = persistedRgb?.SelectedEffect ?? "",
                effects = rgbEffects
            },
            ["settings"] = _storage.GetPresetSettings(presetId),
            ["actuation"] = actuation,
            ["extended_keys"] = extendedKeys,
            ["key_bindings"] = keyBindings,
            ["button_bindings"] = buttonBindings
        };

        if (IncludeMacroReferences)
        {
            var keyMacroBindings = new List<object>();
            foreach (var (matrix_index, macroId) in _storage.GetPresetKeyMacroBindings(presetId))
                keyMacroBindings.Add(new { matrix_index, macro_uid = ResolveMacroUid(macroId, macroUidsById) });
            cfg["key_macro_bindings"] = keyMacroBindings;
        }

        return cfg;
    }

    /// <summary>
    /// Hold and tap codes share this shape, a type byte plus two code values.
    /// </summary>
    private static object SerializeCode(ExtendedKeyCodeRecord code) => new
    {
        type_byte = code.TypeByte,
        code1 = code.Code1,
        code2 = code.Code2
    };

    // Maps a local macro id to its exported UID; null when there is no macro or no known UID.
    private static string? ResolveMacroUid(int? macroId, IReadOnlyDictionary<int, string> macroUidsById) =>
        macroId is int id && macroUidsById.TryGetValue(id, out var uid) ? uid : null;
}
