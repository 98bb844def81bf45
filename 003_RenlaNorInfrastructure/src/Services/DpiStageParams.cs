namespace RenlaNor.Infrastructure.Services;

/// <summary>
/// One DPI stage: its CPI value and the stage colour.
/// </summary>
public record DpiStageParams(ushort DpiValue, byte R, byte G, byte B);
