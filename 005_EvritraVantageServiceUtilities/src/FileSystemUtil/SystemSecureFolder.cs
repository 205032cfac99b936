using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Evritra.VantageService.Utilities.FileSystemUtil
{
    /// <summary>
    /// Creates folders whose access rules are not inherited from their parent. A folder that
    /// already exists is left as it is.
    /// </summary>
    public class SystemSecureFolder
    {
        /// <summary>
        /// SYSTEM and Administrators get full control.
        /// </summary>
        public static bool CreateFolder(string path)
        {
            return Create(path, WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid);
        }

        /// <summary>
        /// Only SYSTEM gets access.
        /// </summary>
        public static bool CreateFolderSystemAccessOnly(string path)
        {
            return Create(path, WellKnownSidType.LocalSystemSid);
        }

        private static bool Create(string path, params WellKnownSidType[] fullControl)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    return true;
                }
                var security = new DirectorySecurity();
                security.SetAccessRuleProtection(true, false);
                foreach (var sid in fullControl)
                {
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                        FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                }
                Directory.CreateDirectory(path, security);
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Create folder " + path + " failed. " + ex.Message);
            }
            return false;
        }
    }
}
