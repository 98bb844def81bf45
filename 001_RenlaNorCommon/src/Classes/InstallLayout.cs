/*
 * Shared constant names for the installed layout: the app-data folder, the executable names, the
 * device host subfolder and service name, the product name, and the uninstall registry entry with
 * its command-line switch.
 */
namespace RenlaNor.Common.Classes
{
    public static class InstallLayout
    {
        public const string AppDataFolderName = "RenlaNor";
        public const string AppExeName = "RenlaNor.App.exe";
        public const string UninstallerExeName = "RenlaNor.Uninstaller.exe";
        public const string DeviceHostFolderName = "host";
        public const string DeviceHostExeName = "RenlaNor.DeviceHost.exe";
        public const string DeviceHostServiceName = "RenlaNorDeviceHost";
        public const string ProductName = "RenlaNor_Control_Center";
        /// <summary>
        /// Subkey path only, with no hive prefix, so whoever opens it picks the registry hive.
        /// </summary>
        public const string UninstallRegistryKeyPath =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenlaNor";
        public const string UninstallArgument = "--uninstall";
    }
}
