/*
 * Holds integer constants and inclusive range checks for extended key-mapping mode bytes, hold/tap
 * thresholds and SOCD priority bytes; all members are static and the predicates only compare an
 * int against these constants.
 */
namespace RenlaNor.App.Models;

/// <summary>
/// Extended key mode type bytes of the key-mapping profile format.
/// </summary>
public static class ExtendedKeyMode
{
    public const int DynamicKeystroke = 128;
    public const int ModTap = 129;
    public const int Toggle = 130;
    public const int Socd = 131;
    public const int RapidSnap = 132;
    public const int End = 133;

    public static bool IsPair(int mode)
        => mode is Socd or RapidSnap;

    /// <summary>
    /// DynamicKeystroke and End satisfy neither IsPair nor IsSingleKey.
    /// </summary>
    public static bool IsSingleKey(int mode)
        => mode is ModTap or Toggle;

    /// <summary>
    /// The range includes End, so 128 through 133 pass: 133 returns true, while 127 and 134 return
    /// false.
    /// </summary>
    public static bool IsPointerTypeByte(int typeByte)
        => typeByte >= DynamicKeystroke && typeByte <= End;
}

/// <summary>Extended hold/tap threshold range.</summary>
public static class ExtendedKeyTime
{
    public const int MinMs = 0;
    public const int MaxMs = 1000;
    public const int DefaultMs = 100;

    public static bool IsDefined(int timeMs)
        => timeMs is >= MinMs and <= MaxMs;
}

/// <summary>SOCD priority bytes.</summary>
public static class SocdPriority
{
    public const int LastInput = 0;
    public const int MutualCancel = 1;
    public const int Key1 = 2;
    public const int Key2 = 3;

    /// <summary>
    /// Accepts 0 through 3; only Key1 and Key2 count as absolute.
    /// </summary>
    public static bool IsDefined(int priority)
        => priority is >= LastInput and <= Key2;

    public static bool IsAbsolute(int priority)
        => priority is Key1 or Key2;
}
