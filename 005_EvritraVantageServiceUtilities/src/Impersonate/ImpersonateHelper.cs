using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Evritra.VantageService.Utilities.Impersonate
{
    /// <summary>
    /// While it lives, the thread runs as the user of the active console session; it fails
    /// quietly when no user is logged on there (SuccefullyImpersonated tells).
    /// </summary>
    public sealed class ImpersonateHelper : IDisposable
    {
        private const uint NoSession = 0xFFFFFFFF;

        public ImpersonateHelper()
        {
            var sessionId = Utilities.NativeMethods.WTSGetActiveConsoleSessionId();
            if (sessionId == NoSession || !Utilities.NativeMethods.WTSQueryUserToken(sessionId, out var token))
            {
                return;
            }
            try
            {
                SuccefullyImpersonated = NativeMethods.ImpersonateLoggedOnUser(token);
            }
            finally
            {
                Utilities.NativeMethods.CloseHandle(token);
            }
        }

        public bool SuccefullyImpersonated { get; }

        public static bool IsSystem()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return identity.IsSystem;
            }
        }

        public void Dispose()
        {
            if (SuccefullyImpersonated)
            {
                NativeMethods.RevertToSelf();
            }
        }

        private static class NativeMethods
        {
            [DllImport("advapi32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool ImpersonateLoggedOnUser(IntPtr token);

            [DllImport("advapi32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool RevertToSelf();
        }
    }
}
