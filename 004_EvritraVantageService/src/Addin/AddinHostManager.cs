/*
 * Keeps one AddinHost per user and add-in, under the key "user-addinName". The user is SYSTEM for
 * elevated add-ins and the impersonated session user otherwise. Lookups first resolve a manifest
 * through SubscriptionManager. GetAddinHost then reuses a live host or replaces a dead one with a
 * new one, while GetRunningHost returns only a live host. Work on a key happens under the lock
 * object for that key string, and a dead host is removed and disposed before anything is returned.
 * AddinPidMap maps keys to process ids for reverse lookup.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.StringUtil;

namespace Evritra.VantageService.Addin
{
    internal class AddinHostManager
    {
        private static readonly ConcurrentDictionary<string, AddinHost> AddinHostMap
            = new ConcurrentDictionary<string, AddinHost>();

        public static ConcurrentDictionary<string, int?> AddinPidMap { get; }
            = new ConcurrentDictionary<string, int?>();
        
        public static AddinHost GetByContract(string contract)
        {
            try
            {
                // Failures anywhere in this lookup are logged at trace level and give null.
                var addinWithVersion = SubscriptionManager.GetAddinByContract(contract);
                if (addinWithVersion == null) return null;
                return GetAddinHost(addinWithVersion);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Trace($"AddinHost for {contract} not found :{e.Message}");
            }

            return null;
        }

        public static AddinHost GetByAddinName(string addinName)
        {
            // Unlike GetByContract, an exception from SubscriptionManager propagates to the caller
            // here.
            var addinWithVersion = SubscriptionManager.GetAddinByName(addinName);
            if (addinWithVersion == null) return null;
            return GetAddinHost(addinWithVersion);
        }

        public static AddinHost GetRunningAddin(string addinName)
        {
            var addinWithVersion = SubscriptionManager.GetAddinByName(addinName);
            if (addinWithVersion == null) return null;
            return GetRunningHost(addinWithVersion);
        }

        public static string GetAddinNameByPid(uint pid)
        {
            foreach (var pair in AddinPidMap)
            {
                // Entries with no pid never match.
                if (pair.Value == pid)
                {
                    // Returns the text after the last '-'. For example, "user-Evritra.Vantage.Foo"
                    // gives "Evritra.Vantage.Foo".
                    return pair.Key.Split(new[] {'-'}, StringSplitOptions.RemoveEmptyEntries).Last();
                }
            }

            return null;
        }

        public static string GetUserName(AddinManifest addin)
        {
            if (addin.IsElevatedAddin)
            {
                return "SYSTEM";
            }
            // Can block for about 30 seconds while waiting for a user session.
            if (!DetectActiveSessionIn30Seconds())
            {
                throw new Exception(
                    $"no logged on user found, won't be able to locate addin, last error:{Marshal.GetLastWin32Error()}");
            }

            using (new ImpersonateHelper())
            {
                using (var wi = WindowsIdentity.GetCurrent())
                {
                    return wi.Name;
                }
            }
        }

        internal static bool DetectActiveSessionIn30Seconds()
        {
            using (var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                // Polls once a second. The check after the loop still accepts a session that
                // appears just as the 30 seconds run out.
                while (!CanImpersonate() && !tokenSource.IsCancellationRequested)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }

                return CanImpersonate();
            }
        }

        private static bool CanImpersonate()
        {
            // Each probe creates and disposes its own impersonation.
            using (var impersonateHelper = new ImpersonateHelper())
            {
                return impersonateHelper.SuccefullyImpersonated;
            }
        }

        private static AddinHost GetRunningHost(AddinManifest addin)
        {
            try
            {
                var key = GetUserName(addin) + "-" + addin.Name;

                lock (key.GetLockObject())
                {
                    // The host is taken out before the check, so a dead host is disposed without
                    // being put back in the map.
                    AddinHostMap.TryRemove(key, out var host);

                    // Covers both a missing host and one that is no longer alive.
                    if (host?.IsAlive != true)
                    {
                        host?.Dispose();
                        return null;
                    }

                    AddinHostMap.TryAdd(key, host);

                    return host;
                }
            }
            catch (Exception e)
            {
                // Any failure, including no logged-on user, makes this return null.
                LogUtil.Logger.Error(e.Message);
                return null;
            }
        }

        private static AddinHost GetAddinHost(AddinManifest addin)
        {
            try
            {
                var key = GetUserName(addin) + "-" + addin.Name;

                lock (key.GetLockObject())
                {
                    AddinHostMap.TryRemove(key, out var host);

                    if (host?.IsAlive != true)
                    {
                        host?.Dispose();
                        // Only this path creates hosts. GetRunningHost never does.
                        host = new AddinHost(addin);
                    }

                    AddinHostMap.TryAdd(key, host);

                    return host;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                return null;
            }
        }
    }
}
