namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// Button debounce in milliseconds and lift-off distance in millimetres.
/// </summary>
public record MouseSettings(byte BtnDebounceMs, byte LiftOffMm);
