/*
 * Lists three macro repeat modes: a play count, looping forever, or repeating while held.
 */
namespace RenlaNor.Infrastructure.Classes
{
    public enum MacroRepeatMode
    {
        PlayCount,
        LoopForever,
        WhileHeld,
    }
}
