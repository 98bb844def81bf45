using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// The Windows device-container id of a HID interface path: one id for every interface of one
/// physical device, a different one for each of two identical devices. Looked up through the
/// configuration manager (interface → device instance → DEVPKEY_Device_ContainerId) and cached
/// per path. Off Windows, or when the lookup fails, there is no id and TryGet returns null.
/// </summary>
public static class DeviceContainerId
{
    private static readonly ConcurrentDictionary<string, string?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static string? TryGet(string path)
    {
        if (string.IsNullOrEmpty(path) || !OperatingSystem.IsWindows())
            return null;
        return Cache.GetOrAdd(path, Lookup);
    }

    private static string? Lookup(string path)
    {
        try
        {
            var instanceId = GetInterfaceString(path, DevpkeyDeviceInstanceId);
            if (string.IsNullOrEmpty(instanceId)
                || CM_Locate_DevNodeW(out var devInst, instanceId, 0) != CrSuccess)
                return null;

            var buffer = new byte[16];
            uint size = (uint)buffer.Length;
            var key = DevpkeyDeviceContainerId;
            if (CM_Get_DevNode_PropertyW(devInst, ref key, out var type, buffer, ref size, 0) != CrSuccess
                || type != DevpropTypeGuid || size != 16)
                return null;
            return new Guid(buffer).ToString("B");
        }
        catch (Exception)
        {
            // A missing cfgmgr32 entry point or any other failure means no id.
            return null;
        }
    }

    private static string? GetInterfaceString(string path, DevPropKey key)
    {
        uint size = 0;
        CM_Get_Device_Interface_PropertyW(path, ref key, out _, null, ref size, 0);
        if (size == 0) return null;
        var buffer = new byte[size];
        if (CM_Get_Device_Interface_PropertyW(path, ref key, out var type, buffer, ref size, 0) != CrSuccess
            || type != DevpropTypeString)
            return null;
        return System.Text.Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0');
    }

    private const int CrSuccess = 0;
    private const uint DevpropTypeString = 0x12;
    private const uint DevpropTypeGuid = 0x0D;

    private static readonly DevPropKey DevpkeyDeviceInstanceId =
        new(new Guid(0x78c34fc8, 0x104a, 0x4aca, 0x9e, 0xa4, 0x52, 0x4d, 0x52, 0x99, 0x6e, 0x57), 256);

    private static readonly DevPropKey DevpkeyDeviceContainerId =
        new(new Guid(0x8c7ed206, 0x3f8a, 0x4827, 0xb3, 0xab, 0xae, 0x9e, 0x1f, 0xae, 0xfc, 0x6c), 2);

    [StructLayout(LayoutKind.Sequential)]
    private struct DevPropKey
    {
        public Guid FmtId;
        public uint Pid;

        public DevPropKey(Guid fmtId, uint pid)
        {
            FmtId = fmtId;
            Pid = pid;
        }
    }

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_PropertyW(string pszDeviceInterface, ref DevPropKey propertyKey,
        out uint propertyType, byte[]? propertyBuffer, ref uint propertyBufferSize, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_DevNode_PropertyW(uint devInst, ref DevPropKey propertyKey,
        out uint propertyType, byte[] propertyBuffer, ref uint propertyBufferSize, uint flags);
}
