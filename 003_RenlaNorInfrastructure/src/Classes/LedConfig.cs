namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// Lighting of a configuration; effect, brightness and speed are raw device bytes.
/// </summary>
public record LedConfig(byte R, byte G, byte B, byte Effect, byte Brightness, byte Speed);
