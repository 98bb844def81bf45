using RenlaNor.Infrastructure.Services;

namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// A whole mouse profile applied in one go; each section is null when it is not to be changed.
/// </summary>
public class DeviceConfiguration
{
    public LedConfig? Led { get; init; }

    public IReadOnlyList<ButtonBinding>? Buttons { get; init; }

    public MouseSettings? Settings { get; init; }

    public DpiStageParams[]? DpiStages { get; init; }

    public byte? ActiveStage { get; init; }

    public int? ReportRateHz { get; init; }

    /// <summary>
    /// The lift-off distance travels inside <see cref="Settings"/>.
    /// </summary>
    public byte? LiftOffMm => Settings?.LiftOffMm;
}
