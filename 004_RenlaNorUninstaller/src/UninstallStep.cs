/*
 * Holds the uninstaller's three step values and the double-dash option strings that name per-user
 * folder locations.
 */
using Avalonia.Controls;

namespace RenlaNor.Uninstaller;

internal enum UninstallStep
{
    Welcome,
    Progress,
    Complete
}

internal static class UninstallerConstants
{
    public const string UserLocalAppDataArgument = "--user-local-appdata";
    public const string UserDesktopArgument = "--user-desktop";
    public const string UserProgramsArgument = "--user-programs";
}
