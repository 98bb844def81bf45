namespace RenlaNor.App.Models.Keyboards;

// An immutable record representing a single physical key on the keyboard.
// Every property is supplied through the positional constructor, and equality is by value.
public sealed record PhysicalKey(      
    string DevKeyName,     // Key identifier used by the device.
    string KeyLabel,        // The label printed on the key cap (e.g. "↑", "//", "Pause").       
    string Category,        // Logical group the key belongs to, e.g. "Arrows", "Modifiers".    
    byte MatrixIndex,      
    byte HidUsageCode,     // Standard HID usage ID.
    byte ModifierMask = 0  // Modifier bitmask; defaults to 0.
);
