/*
 * Three outcomes of checking a macro: a match, all zeros, or divergent data.
 */
namespace RenlaNor.Infrastructure.Classes
{
    public enum MacroVerifyOutcome
    {
        Match,
        AllZero,
        Divergent,
    }
}
