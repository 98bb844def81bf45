using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Win32;
using RenlaNor.Common.Classes;

namespace RenlaNor.Uninstaller;

/// <summary>
/// Removes what InstallLayout names: the DeviceHost service, the install folder, the shortcuts, the
/// uninstall registry key and, when asked, the user's data folder. Service, registry and shortcuts
/// exist only on Windows; elsewhere their stages are reported and nothing is done for them.
/// </summary>
internal static class UninstallService
{
    internal enum UninstallStage
    {
        StoppingDeviceHostService,
        RemovingDeviceHostService,
        RemovingFiles
    }

    public const int Succeeded = 0;
    public const int Failed = 1;
    public const int Refused = 2;

    /// <summary>
    /// Returns <see cref="Succeeded"/>, <see cref="Refused"/> when the install folder holds no
    /// <see cref="InstallLayout.AppExeName"/> (so nothing is deleted), or <see cref="Failed"/> when
    /// any step threw; the other steps still run. <paramref name="report"/> is called as each stage
    /// starts, on the thread running this method.
    /// </summary>
    /// <param name="installDirectory">The install folder; by default the folder the uninstaller runs from.</param>
    public static async Task<int> RunAsync(string[] args, bool deleteUserData, Action<UninstallStage> report,
        string? installDirectory = null)
    {
        installDirectory = Path.GetFullPath(installDirectory ?? AppContext.BaseDirectory);
        if (!File.Exists(Path.Combine(installDirectory, InstallLayout.AppExeName)))
            return Refused;

        var failed = false;
        async Task Attempt(Func<Task> step)
        {
            try { await step(); }
            catch (Exception ex)
            {
                failed = true;
                Console.Error.WriteLine(ex.Message);
            }
        }

        report(UninstallStage.StoppingDeviceHostService);
        if (OperatingSystem.IsWindows())
            await Attempt(StopDeviceHostServiceAsync);

        report(UninstallStage.RemovingDeviceHostService);
        if (OperatingSystem.IsWindows())
            await Attempt(DeleteDeviceHostServiceAsync);

        report(UninstallStage.RemovingFiles);
        if (OperatingSystem.IsWindows())
        {
            await Attempt(() => RemoveShortcuts(args));
            await Attempt(RemoveUninstallRegistryKey);
        }
        await Attempt(() => RemoveInstallFolder(installDirectory));
        if (deleteUserData)
        {
            var localAppData = GetArgument(args, UninstallerConstants.UserLocalAppDataArgument)
                ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            await Attempt(() => DeleteDirectory(Path.Combine(localAppData, InstallLayout.AppDataFolderName)));
        }

        return failed ? Failed : Succeeded;
    }

    /// <summary>
    /// Reads <c>--name value</c> or <c>--name=value</c>; null when absent or empty.
    /// </summary>
    private static string? GetArgument(string[] args, string name)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == name && i + 1 < args.Length)
                return string.IsNullOrEmpty(args[i + 1]) ? null : args[i + 1];
            if (args[i].StartsWith(name + "=", StringComparison.Ordinal) && args[i].Length > name.Length + 1)
                return args[i][(name.Length + 1)..];
        }
        return null;
    }

    private static Task DeleteDirectory(string path)
    {
        if (Directory.Exists(path))
            Directory.Delete(path, recursive: true);
        return Task.CompletedTask;
    }

    private static Task RemoveInstallFolder(string installDirectory)
    {
        if (OperatingSystem.IsWindows() && string.Equals(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),
                Path.TrimEndingDirectorySeparator(installDirectory), StringComparison.OrdinalIgnoreCase))
        {
            // Windows keeps the running uninstaller's files open, so the folder goes once this
            // process has exited.
            var folder = installDirectory.Replace("'", "''");
            Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '{folder}' -Recurse -Force\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });
            return Task.CompletedTask;
        }
        return DeleteDirectory(installDirectory);
    }

    [SupportedOSPlatform("windows")]
    private static async Task StopDeviceHostServiceAsync()
    {
        using var service = new ServiceController(InstallLayout.DeviceHostServiceName);
        try
        {
            if (service.Status == ServiceControllerStatus.Stopped)
                return;
        }
        catch (InvalidOperationException)
        {
            return; // not installed
        }
        service.Stop();
        await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)));
    }

    [SupportedOSPlatform("windows")]
    private static async Task DeleteDeviceHostServiceAsync()
    {
        using var sc = Process.Start(new ProcessStartInfo("sc.exe", $"delete {InstallLayout.DeviceHostServiceName}")
        {
            CreateNoWindow = true,
            UseShellExecute = false
        })!;
        await sc.WaitForExitAsync();
        // 1060: the service does not exist.
        if (sc.ExitCode != 0 && sc.ExitCode != 1060)
            throw new InvalidOperationException($"sc.exe delete {InstallLayout.DeviceHostServiceName} exited with {sc.ExitCode}.");
    }

    /// <summary>
    /// The shortcuts are named after <see cref="InstallLayout.ProductName"/>; the --user-* arguments
    /// name the folders of the user who started the uninstall when it runs elevated as another account.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static Task RemoveShortcuts(string[] args)
    {
        var desktop = GetArgument(args, UninstallerConstants.UserDesktopArgument)
            ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var programs = GetArgument(args, UninstallerConstants.UserProgramsArgument)
            ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        foreach (var folder in new[] { desktop, programs })
            File.Delete(Path.Combine(folder, InstallLayout.ProductName + ".lnk"));
        return Task.CompletedTask;
    }

    [SupportedOSPlatform("windows")]
    private static Task RemoveUninstallRegistryKey()
    {
        Registry.LocalMachine.DeleteSubKeyTree(InstallLayout.UninstallRegistryKeyPath, throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(InstallLayout.UninstallRegistryKeyPath, throwOnMissingSubKey: false);
        return Task.CompletedTask;
    }
}
