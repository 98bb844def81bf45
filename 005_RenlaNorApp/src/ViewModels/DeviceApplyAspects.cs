/*
 * Bit flags naming which device configuration parts to apply; All equals 31.
 */
namespace RenlaNor.App.ViewModels;

[Flags]
internal enum DeviceApplyAspects
{
    None = 0,
    Led = 1,
    Buttons = 2,
    Settings = 4,
    DpiStages = 8,
    ReportRate = 16,
    All = Led | Buttons | Settings | DpiStages | ReportRate,
}
