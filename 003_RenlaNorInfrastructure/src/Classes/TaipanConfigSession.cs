namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// TAIPAN config-session transaction framing.
///
/// Enter/Exit: 70 00 00 / 70 01 00.
///
/// A config family commits under its own command id; the reply confirms
/// the commit with record[7] == 0xEE. The apply latch 64 F3 carries a mask
/// naming the families it latches.
/// </summary>
public static class TaipanConfigSession
{
    public const byte SetMouseStateAckCommand = 0x46;
    public const byte EnterConfigPara1 = 0x00;
    public const byte ExitConfigPara1 = 0x01;
    public const byte ApplyCommand = 0x40;
    public const byte ApplyPara1 = 0xF3;
    /// <summary>Apply-mask bit for the Config (profile-select) family.</summary>
    public const byte ApplyMaskConfig = 0x01;
    public const byte ApplyMaskDpi = 0x02;
    public const byte ApplyMaskButton = 0x04;
    public const byte ApplyMaskLight = 0x08;
    public const byte ApplyMaskMacro = 0x10;

    public static byte[] EnterFrame() =>
        TaipanFrame.Build(SetMouseStateAckCommand, EnterConfigPara1);

    public static byte[] ExitFrame() =>
        TaipanFrame.Build(SetMouseStateAckCommand, ExitConfigPara1);

    /// <summary>
    /// Commit a config family under its OWN command id; para1:para2 carry the
    /// bank id offset (LSB first), followed by the valid bank id byte.
    /// </summary>
    public static byte[] CommitFrame(byte cmd, int bankIdOffset)
    {
        // The offset is split LSB first, so 127 is written as 0x7F, 0x00 and 4095 as 0xFF, 0x0F.
        // Only the low 16 bits of the offset are sent.
        return TaipanFrame.Build(cmd, (byte)(bankIdOffset & 0xFF), (byte)(bankIdOffset >> 8),
            0x01, 0xD3, new byte[] { TaipanButtonMap.ValidBankId });
    }

    /// <summary>Config-family commit without a bank id.</summary>
    public static byte[] CommitFrameWithoutBankId(byte cmd) =>
        TaipanFrame.Build(cmd, 0x00, 0x00, 0x00, 0xD3);

    public const byte CommittedPara4 = 0xEE;
    public const int EnterAttempts = 5;
    public const int EnterGapMs = 170;

    /// <summary>Apply latch: 64 F3 followed by the family mask.</summary>
    public static byte[] ApplyFrame(byte mask) =>
        TaipanFrame.Build(ApplyCommand, ApplyPara1, mask);

    /// <summary>Reply carries the commit gate byte at offset 7
    /// (success iff reply[0]==5 && reply[2]==0xFA && reply[7]==0xEE).</summary>
    public static bool IsCommitted(ReadOnlySpan<byte> reply) =>
        reply.Length > 7 && reply[0] == TaipanFrame.ReportId && reply[2] == 0xFA && reply[7] == CommittedPara4;

    /// <summary>Map a config command to its apply-latch mask bit.</summary>
    public static byte? ApplyMaskFor(byte cmd) => cmd switch
    {
        0x01 => ApplyMaskConfig,
        TaipanDpiTable.DpiCommand => ApplyMaskDpi,
        TaipanButtonMap.ButtonCommand => ApplyMaskButton,
        0x04 => ApplyMaskLight,
        TaipanButtonMap.MacroCommand => ApplyMaskMacro,
        _ => null
    };
}
