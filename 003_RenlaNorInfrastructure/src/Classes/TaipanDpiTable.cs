using RenlaNor.Infrastructure.Services;

namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// TAIPAN DPI stage table. Byte[0] = stage count, then 8 stages of 5 bytes:
/// [enable (1) / disable (0)], [d0 u16 LE], [d1 u16 LE], where the register
/// value = CPI / 50.
/// </summary>
public static class TaipanDpiTable
{
    public const byte DpiCommand = 0x02;
    public const byte ReadCommand = 0x42;
    public const int MaxStages = 8;

    public const int BytesPerStage = 5;
    public const int StageCountOffset = 0;
    public const int StagesOffset = 1;
    public const int Length = 1 + MaxStages * BytesPerStage; // 41

    /// <summary>CPI per register step.</summary>
    public const int CpiUnit = 50;

    private const byte StageEnabled = 0x01;
    private const byte StageDisabled = 0x00;

    /// <summary>CPI to register value (rounded, clamped to the u16 range).</summary>
    public static ushort DpiRegister(int cpi) =>
        (ushort)Math.Clamp((int)Math.Round(cpi / (double)CpiUnit, MidpointRounding.AwayFromZero), 0, ushort.MaxValue);

    public static int CpiFromRegister(ushort register) => register * CpiUnit;

    public static byte[] BuildTable(IReadOnlyList<DpiStageParams> stages)
    {
        var table = new byte[Length];
        // A null list counts as zero stages. More than eight stages are cut down to the first
        // eight.
        int count = Math.Min(stages?.Count ?? 0, MaxStages);
        table[StageCountOffset] = (byte)Math.Clamp(count, 0, MaxStages);
        for (int i = 0; i < MaxStages; i++)
        {
            int o = StagesOffset + i * BytesPerStage;
            // Stages past the count keep all five bytes at zero, so the table is always the full
            // 41 bytes.
            if (i >= count) { table[o] = StageDisabled; continue; } // disabled stage, bytes stay 0
            ushort raw = DpiRegister(stages[i].DpiValue);
            byte lo = (byte)(raw & 0xFF), hi = (byte)(raw >> 8);
            table[o] = StageEnabled;
            table[o + 1] = lo; table[o + 2] = hi;
            // d1 carries the same register value as d0.
            table[o + 3] = lo; table[o + 4] = hi;
        }
        return table;
    }
}
