namespace RenlaNor.Uninstaller;

/// <summary>
/// The command line the uninstaller was started with, for the window's uninstall run.
/// </summary>
internal static class LaunchContext
{
    public static string[] StartupArgs { get; set; } = [];
}
