/*
 * Extends the LED contract with mouse settings: DPI stages, the active stage, report rate, button
 * bindings and a whole configuration; RequestCurrentStateAsync asks the device for its state.
 */
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Services;

namespace RenlaNor.Infrastructure.Interfaces;

public interface IMouseRgbService : IDeviceRgbService
{
    Task<bool> SetDpiStagesAsync(DpiStageParams[] stages);

    Task<bool> SetActiveDpiStageAsync(byte stageIndex);

    Task<bool> SetReportRateAsync(int hz);

    Task<bool> RequestCurrentStateAsync();

    Task<bool> SetButtonBindingsAsync(IReadOnlyList<ButtonBinding> bindings);

    // Persists the whole DeviceConfiguration.
    Task<bool> ApplyConfigurationAsync(DeviceConfiguration config);

    /// <summary>
    /// reportRateRaw is the byte form that X43Settings maps to and from hertz, not a rate in hertz.
    /// </summary>
    void SyncStateFromDevice(byte reportRateRaw, byte dpiStage, byte ledEffect);
}
