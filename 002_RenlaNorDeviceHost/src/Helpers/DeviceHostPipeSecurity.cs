using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace RenlaNor.DeviceHost.Helpers
{
    /// <summary>
    /// Named-pipe ACL for the DeviceHost gRPC control channel.
    /// </summary>
    /// <remarks>
    /// Inherited rules are dropped and the trustees are named explicitly:
    ///
    ///  - SYSTEM gets full control.
    ///  - The Administrators group may connect and read/write.
    ///  - The users signed in interactively (the `INTERACTIVE` SID) may connect and read/write.
    ///  - The network (`NETWORK` SID, i.e. remote logons) is explicitly denied full control.
    ///  - The calling account itself is added with full control.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    internal static class DeviceHostPipeSecurity
    {
        public static PipeSecurity Build()
        {
            PipeSecurity security = new PipeSecurity();
            // With protection on and inheritance not preserved, only the rules added below apply
            // and nothing comes from the parent object.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow));
            // A Deny entry for NETWORK overrides the Allow entries above for any remote logon that
            // also belongs to Administrators or the calling account.
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Deny));

            // WindowsIdentity holds an OS token handle, so it is disposed once its SID has been
            // read.
            using (WindowsIdentity current = WindowsIdentity.GetCurrent())
            {
                SecurityIdentifier? userSid = current.User;
                // User can be null for some tokens, and then the pipe falls back to the well-known
                // trustees only.
                if (userSid is not null)
                {
                    security.AddAccessRule(new PipeAccessRule(
                        userSid,
                        PipeAccessRights.FullControl,
                        AccessControlType.Allow));
                }
            }

            return security;
        }
    }
}
