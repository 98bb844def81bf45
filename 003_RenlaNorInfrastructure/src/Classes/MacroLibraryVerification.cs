namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// Compares a macro library read back from the device with what was sent.
/// </summary>
public static class MacroLibraryVerification
{
    /// <summary>
    /// Match (FirstDivergence -1) when identical; otherwise the first differing byte, with
    /// AllZero when the device holds nothing but zeros there and Divergent for anything else.
    /// </summary>
    public static (MacroVerifyOutcome Outcome, int FirstDivergence) Classify(ReadOnlySpan<byte> sent, ReadOnlySpan<byte> read)
    {
        int length = Math.Min(sent.Length, read.Length);
        int first = sent.Slice(0, length).CommonPrefixLength(read.Slice(0, length));
        if (first == length && sent.Length == read.Length)
            return (MacroVerifyOutcome.Match, -1);
        return (read.ContainsAnyExcept((byte)0) ? MacroVerifyOutcome.Divergent : MacroVerifyOutcome.AllZero, first);
    }
}
