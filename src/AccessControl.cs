using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace InstallUpgradeHelper
{
    /// <summary>
    /// Gives Everyone full control of a folder (inherited by its subfolders and files) or of a file.
    /// Exceptions go to the caller.
    /// </summary>
    public class AccessControl
    {
        public void GrantDirectoryFullAccess(string path)
        {
            var security = Directory.GetAccessControl(path);
            security.AddAccessRule(new FileSystemAccessRule(Everyone(), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(path, security);
        }

        public void GrantFileFullAccess(string path)
        {
            var security = File.GetAccessControl(path);
            security.AddAccessRule(new FileSystemAccessRule(Everyone(), FileSystemRights.FullControl, AccessControlType.Allow));
            File.SetAccessControl(path, security);
        }

        private static SecurityIdentifier Everyone()
        {
            return new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        }
    }
}
