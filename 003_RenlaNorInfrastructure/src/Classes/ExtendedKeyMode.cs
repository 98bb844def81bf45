namespace RenlaNor.Infrastructure.Classes
{
    // Logical-key mode byte set on X43 for keyboard extended-key slots.

    public enum ExtendedKeyMode : byte
    {
        /// <summary>
        /// These values are written as the mode byte, so they must not be renumbered.
        /// </summary>
        ModTap   = 0x81,
        Toggle   = 0x82,
        Socd     = 0x83,
        RapidSnap = 0x84,
    }

}
