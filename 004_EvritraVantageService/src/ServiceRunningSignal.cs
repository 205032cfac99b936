/*
 * Creates a machine-wide named mutex, owned from creation, which other processes can open by
 * SignalId; authenticated users get only the right to wait on it.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Evritra.VantageService
{
    public static class ServiceRunningSignal
    {
        private static Mutex _runningMutex;

        public static void CreateSignal()
        {
            SecurityIdentifier user = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            var security = new MutexSecurity();
            var rule = new MutexAccessRule(user, MutexRights.Synchronize, AccessControlType.Allow);
            security.AddAccessRule(rule);

            _runningMutex = new Mutex(true, "Global\\" + SignalId, out _, security);
        }

        /// <summary>
        /// A new GUID per process, so the mutex name changes on every service start.
        /// </summary>
        public static string SignalId = Guid.NewGuid().ToString();
    }
}
