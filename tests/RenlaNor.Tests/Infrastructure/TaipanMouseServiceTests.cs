/*
 * Drives TelinkMouseService against TaipanStandInDevice and reads the device's tables back: the
 * DPI table, the button and macro tables, and table 1, the MsConfig block. Each test uses a fresh
 * device. The last test builds the Taipan through StandInHidDeviceProvider.CreateDefault and
 * checks HidDeviceStateFactory's Create and Clone.
 */
using Microsoft.Extensions.Logging.Abstractions;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;
using RenlaNor.Infrastructure.Services;
using RenlaNor.Stubs.Devices;

namespace RenlaNor.Tests.Infrastructure;

public class TaipanMouseServiceTests
{
    [Fact]
    public async Task DpiTableAndActiveStageAreWrittenAndTheStageIsReadBack()
    {
        var device = new TaipanStandInDevice();
        var service = new TelinkMouseService(device);
        var stages = new[] { new DpiStageParams(400, 255, 0, 0), new DpiStageParams(800, 0, 255, 0), new DpiStageParams(1600, 0, 0, 255) };

        Assert.True(await service.SetDpiStagesAsync(stages));
        Assert.True(await service.SetActiveDpiStageAsync(2));

        Assert.Equal(TaipanDpiTable.BuildTable(stages), device.Table(TaipanDpiTable.DpiCommand));
        Assert.Equal(2, TaipanMsConfig.ActiveDpiStage(device.Table(1)));
        // A second service on the same device still infers stage 2, so the value comes from the
        // device, not from the first service's memory.
        Assert.Equal(2, await new TelinkMouseService(device).TryInferActiveDpiStageAsync());
    }

    [Fact]
    public async Task MacroBindingStoresTheMacroAndPointsTheButtonAtIt()
    {
        var device = new TaipanStandInDevice();
        var macro = new MacroDefinition("copy", 3, MacroRepeatMode.PlayCount,
            new[] { new MacroEvent(0xE0, true, 10), new MacroEvent(0x06, true, 10), new MacroEvent(0x06, false, 10), new MacroEvent(0xE0, false, 0) });

        Assert.True(await new TelinkMouseService(device).SetButtonBindingsAsync(new[]
        {
            new ButtonBinding(MouseButton.Forward, MouseButtonAction.Macro, macro),
            new ButtonBinding(MouseButton.Back, MouseButtonAction.VolumeUp),
        }));

        var buttons = device.Table(TaipanButtonMap.ButtonCommand);
        // Forward's entry sits at EntryOffset(4) and Back's at EntryOffset(5). Forward holds the
        // macro entry built from 0, PlayCount and the 3 given to MacroDefinition.
        Assert.Equal(TaipanButtonMap.EncodeMacroEntry(0, MacroRepeatMode.PlayCount, 3), buttons[TaipanButtonMap.EntryOffset(4)..TaipanButtonMap.EntryOffset(5)]);
        Assert.Equal(TaipanButtonMap.EncodeAction(MouseButtonAction.VolumeUp), buttons[TaipanButtonMap.EntryOffset(5)..TaipanButtonMap.EntryOffset(6)]);
        // The encoded macro fills the first SlotBytes of the macro table.
        Assert.Equal(TaipanMacroEncoder.Encode(macro), device.Table(TaipanButtonMap.MacroCommand)[..TaipanMacroEncoder.SlotBytes]);
    }

    [Fact]
    public async Task ConfigurationWritesRateAndLiftOffIntoOneMsConfigBlock()
    {
        var device = new TaipanStandInDevice();

        Assert.True(await new TelinkMouseService(device).ApplyConfigurationAsync(new DeviceConfiguration
        {
            ReportRateHz = 500,
            Settings = new MouseSettings(BtnDebounceMs: 4, LiftOffMm: 2),
        }));

        var block = device.Table(1);
        Assert.Equal(X43Settings.ReportRateByte(500), block[TaipanMsConfig.ReportRateOffset]);
        // The report rate and the LiftOffMm of 2 land in the same block 1. BtnDebounceMs is set
        // but not checked here.
        Assert.Equal(2, block[TaipanMsConfig.LiftOffOffset]);
    }

    [Fact]
    public async Task AMouseThatDoesNotAnswerIsLeftAlone()
    {
        var device = new TaipanStandInDevice { Answers = false };
        // before is table 1 as it stood before the call. Equality afterwards shows the service
        // wrote nothing.
        var before = device.Table(1);

        // No MsConfig read, no cached block and no known stage: the rate is not written blind.
        Assert.False(await new TelinkMouseService(device).SetReportRateAsync(250));
        Assert.Equal(before, device.Table(1));
    }

    [Fact]
    public void StateFactoryReportsDecimalIdsAndCloneKeepsTheCatalogueName()
    {
        IHidDeviceProvider provider = StandInHidDeviceProvider.CreateDefault();
        var taipan = provider.GetDevices().OfType<TaipanStandInDevice>().Single();
        var factory = new HidDeviceStateFactory(NullLogger<IHidDeviceStateFactory>.Instance);

        var state = factory.Create(taipan);
        state.ClientName = "TAIPAN";
        var clone = factory.Clone(state);

        // The factory reports ids as decimal strings; for 0x3554 that is "13652".
        Assert.Equal((TaipanStandInDevice.DefaultVendorId.ToString(), TaipanStandInDevice.DefaultProductId.ToString()), (state.VendorId, state.ProductId));
        // The ClientName set after Create survives Clone, and the clone's FullString equals the
        // original's.
        Assert.Equal(("TAIPAN", state.FullString), (clone.ClientName, clone.FullString));
    }
}
