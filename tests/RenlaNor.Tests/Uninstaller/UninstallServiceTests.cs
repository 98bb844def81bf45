/*
 * Builds a fake install folder (app, uninstaller and a device-host subfolder) and per-user data
 * under a "local" root beside an unrelated app's folder. Each test runs UninstallService.RunAsync
 * with the user-local-data argument, collects reported stages, then checks the exit code and which
 * folders remain. The install folder must contain the app executable or nothing is removed. User
 * data goes only when chosen. A file that cannot be deleted makes the run fail without sparing the
 * user data.
 */
using System.Runtime.InteropServices;
using System.Text;
using RenlaNor.Common.Classes;
using RenlaNor.Uninstaller;
using static RenlaNor.Uninstaller.UninstallService;

namespace RenlaNor.Tests.Uninstaller;

public sealed class UninstallServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("renlanor-uninstall-").FullName;
    private readonly string _install;
    private readonly string _userData;
    private readonly string _otherUserData;
    private readonly List<UninstallStage> _stages = [];
    /// <summary>
    /// Held open on Windows to block deletion; Dispose closes it before the folder is removed.
    /// </summary>
    private FileStream? _heldFile;
    /// <summary>
    /// Raw bytes of the undeletable file name, kept so Dispose can unlink it through libc before
    /// deleting the root.
    /// </summary>
    private byte[]? _nonUtf8Name;

    public UninstallServiceTests()
    {
        _install = Path.Combine(_root, "install");
        var host = Path.Combine(_install, InstallLayout.DeviceHostFolderName);
        Directory.CreateDirectory(host);
        File.WriteAllText(Path.Combine(_install, InstallLayout.AppExeName), "");
        File.WriteAllText(Path.Combine(_install, InstallLayout.UninstallerExeName), "");
        File.WriteAllText(Path.Combine(host, InstallLayout.DeviceHostExeName), "");
        _userData = Path.Combine(_root, "local", InstallLayout.AppDataFolderName);
        Directory.CreateDirectory(Path.Combine(_userData, "Updates"));
        _otherUserData = Directory.CreateDirectory(Path.Combine(_root, "local", "OtherApp")).FullName;
    }

    public void Dispose()
    {
        _heldFile?.Dispose();
        if (_nonUtf8Name != null)
            unlink(_nonUtf8Name);
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Passes the argument and its path as two separate entries; another test uses the joined "="
    /// form.
    /// </summary>
    private string[] Args => [UninstallerConstants.UserLocalAppDataArgument, Path.Combine(_root, "local")];

    [Fact]
    public async Task RemovesTheInstallFolderThroughEveryStageAndKeepsUserDataWhenNotChosen()
    {
        // The stage callback appends each reported stage so their order can be checked.
        var code = await RunAsync(Args, deleteUserData: false, _stages.Add, _install);

        Assert.Equal(Succeeded, code);
        Assert.False(Directory.Exists(_install));
        Assert.True(Directory.Exists(_userData));
        Assert.Equal([UninstallStage.StoppingDeviceHostService, UninstallStage.RemovingDeviceHostService, UninstallStage.RemovingFiles], _stages);
    }

    [Fact]
    public async Task RemovesOnlyTheNamedUsersDataFolderWhenChosen()
    {
        var code = await RunAsync([UninstallerConstants.UserLocalAppDataArgument + "=" + Path.Combine(_root, "local")],
            deleteUserData: true, _stages.Add, _install);

        Assert.Equal(Succeeded, code);
        Assert.False(Directory.Exists(_userData));
        Assert.True(Directory.Exists(_otherUserData));
    }

    [Fact]
    public async Task RefusesAFolderWithoutTheAppAndDeletesNothing()
    {
        // Without the app executable the folder is not recognised as an install.
        File.Delete(Path.Combine(_install, InstallLayout.AppExeName));

        var code = await RunAsync(Args, deleteUserData: true, _stages.Add, _install);

        Assert.Equal(Refused, code);
        // The uninstaller file still being present shows the refusal deleted nothing.
        Assert.True(File.Exists(Path.Combine(_install, InstallLayout.UninstallerExeName)));
        Assert.True(Directory.Exists(_userData));
    }

    [Fact]
    public async Task ReportsAFileItCannotRemoveAsFailedAndStillRemovesUserData()
    {
        var host = Path.Combine(_install, InstallLayout.DeviceHostFolderName);
        // A file .NET cannot delete: on Windows one held open, elsewhere (even as root) one whose
        // name is not UTF-8.
        if (OperatingSystem.IsWindows())
            _heldFile = new FileStream(Path.Combine(host, "held"), FileMode.Create, FileAccess.Write, FileShare.None);
        else
            Assert.True(creat(_nonUtf8Name = [.. Encoding.UTF8.GetBytes(host + "/"), 0xFF, 0], 0x180) >= 0);

        var code = await RunAsync(Args, deleteUserData: true, _stages.Add, _install);

        // A partial removal is reported as neither success nor refusal.
        Assert.NotEqual(Succeeded, code);
        Assert.NotEqual(Refused, code);
        Assert.False(Directory.Exists(_userData));
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int creat(byte[] path, uint mode);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlink(byte[] path);
}
