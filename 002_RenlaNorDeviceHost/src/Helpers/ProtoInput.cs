/*
 * Converts gRPC button bindings and macro library entries into infrastructure records, rejecting
 * undefined enum values and oversized event lists and capping numeric fields. Each mapper stops at
 * the first bad item and returns null with a message in error; on success it returns the whole
 * list with error set to null. Both lists send their events through MapEvents, and bindings reach
 * it by way of MapMacro.
 */
using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.DeviceHost.Helpers;

/// <summary>
/// Validation and mapping of gRPC button bindings and macros to their infrastructure counterparts.
/// </summary>
internal static class ProtoInput
{
    /// <summary>
    /// A macro with 257 events is refused before any of its events is converted.
    /// </summary>
    internal const int MaxEventsPerMacro = 256;

    internal static List<ButtonBinding>? MapBindings(IReadOnlyList<RenlaNor.GrpcDependencies.Device.ButtonBinding> bindings, out string? error)
    {
        var result = new List<ButtonBinding>(bindings.Count);
        foreach (var binding in bindings)
        {
            MouseButton button = (MouseButton)binding.Button;
            MouseButtonAction action = (MouseButtonAction)binding.Action;
            // The casts keep the raw number, so a proto value of 99 with no named member fails
            // Enum.IsDefined here.
            if (!Enum.IsDefined(button) || !Enum.IsDefined(action))
            {
                error = $"undefined button {(int)binding.Button} or action {(int)binding.Action}";
                return null;
            }

            MacroDefinition? macro = null;
            // A binding without a macro keeps a null macro. When MapMacro fails, it has already
            // filled error.
            if (binding.Macro is { } proto && (macro = MapMacro(proto, out error)) is null)
            {
                return null;
            }

            result.Add(new ButtonBinding(button, action, macro));
        }

        error = null;
        return result;
    }

    internal static List<MacroLibraryEntry>? MapLibraryEntries(IReadOnlyList<RenlaNor.GrpcDependencies.Device.MacroLibraryEntry> entries, out string? error)
    {
        var result = new List<MacroLibraryEntry>(entries.Count);
        foreach (var entry in entries)
        {
            MacroRepeatMode mode = (MacroRepeatMode)entry.Mode;
            // Events are checked before the mode, so an entry that fails both checks reports the
            // event error.
            List<MacroEvent>? events = MapEvents(entry.Events, out error);
            if (events is null)
            {
                return null;
            }

            if (!Enum.IsDefined(mode))
            {
                error = $"undefined macro mode {(int)entry.Mode}";
                return null;
            }

            // Index is capped at int.MaxValue, so the checked cast cannot overflow. RepeatCount is
            // clamped to 1..65535, which turns 0 into 1, whereas MapMacro only caps the upper end.
            result.Add(new MacroLibraryEntry(
                Index: checked((int)Math.Min(entry.Index, int.MaxValue)),
                Mode: mode,
                Events: events,
                RepeatCount: (int)Math.Clamp(entry.RepeatCount, 1, ushort.MaxValue)));
        }

        error = null;
        return result;
    }

    private static MacroDefinition? MapMacro(RenlaNor.GrpcDependencies.Device.MacroDefinition macro, out string? error)
    {
        MacroRepeatMode mode = (MacroRepeatMode)macro.Mode;
        if (!Enum.IsDefined(mode))
        {
            error = $"undefined macro mode {(int)macro.Mode}";
            return null;
        }

        return MapEvents(macro.Events, out error) is { } events
            ? new MacroDefinition(macro.Name, (int)Math.Min(macro.RepeatCount, ushort.MaxValue), mode, events)
            : null;
    }

    private static List<MacroEvent>? MapEvents(IReadOnlyList<RenlaNor.GrpcDependencies.Device.MacroEvent> events, out string? error)
    {
        if (events.Count > MaxEventsPerMacro)
        {
            error = $"macro has {events.Count} events (limit {MaxEventsPerMacro})";
            return null;
        }

        var result = new List<MacroEvent>(events.Count);
        foreach (var ev in events)
        {
            // Values are capped rather than truncated: a KeyCode of 300 becomes 255, not the 44 a
            // plain byte cast would give.
            result.Add(new MacroEvent(
                KeyCode: (byte)Math.Min(ev.KeyCode, 0xFF),
                IsPress: ev.IsPress,
                DelayMs: (int)Math.Min(ev.DelayMs, int.MaxValue)));
        }

        error = null;
        return result;
    }
}
