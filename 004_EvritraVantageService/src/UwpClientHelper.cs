/*
 * Tracks running client processes as connected clients in a list guarded by one lock. The static
 * constructor scans all processes for the consumer and commercial packages on first use. When a
 * tracked process exits, the list is rescanned and that process is removed. When none remain,
 * AllUwpExited is raised, and the service moves to Idle if no RPC request is in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Evritra.VantageService.StateMachine;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.WinRTHelper;

namespace Evritra.VantageService
{
    public static class UwpClientHelper
    {
        private static readonly List<Process> ConnectedClients = new List<Process>();
        private static readonly object Locker = new object();
        private static readonly string[] AppIds = new[]
            {Constants.ConsumerVantagePfn, Constants.CommercialVantagePfn};

        static UwpClientHelper()
        {
            FindUwpProcesses();
        }

        public static event EventHandler AllUwpExited;
        public static event EventHandler NewUwpClientConnected;

        public static void AddConnectedClient(uint pid)
        {
            // Any packaged process is accepted here, not only the two listed families; a pid
            // without a package family name, or one already tracked, is ignored.
            if (WinRtUtil.GetPackageFamilyName(pid) == null)
            {
                return;
            }

            lock (Locker)
            {
                if (ConnectedClients.Any(o => o.Id == pid))
                {
                    return;
                }

                try
                {
                    var process = Process.GetProcessById((int) pid);
                    process.Exited += OnProcessExit;
                    // A pid that no longer exists makes GetProcessById throw; it is logged and not
                    // added.
                    process.EnableRaisingEvents = true;
                    ConnectedClients.Add(process);
                    NewUwpClientConnected?.Invoke(null, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    Logger.Warn(e.Message);
                }
            }
        }

        public static bool AllClientsExited()
        {
            lock (Locker)
            {
                return ConnectedClients.Count == 0;
            }
        }

        private static void FindUwpProcesses()
        {
            try
            {
                foreach (var process in Process.GetProcesses())
                {
                    // Processes named RuntimeBroker are skipped even when their family name
                    // matches.
                    if (!process.ProcessName.Equals(
                            "RuntimeBroker",
                            StringComparison.InvariantCultureIgnoreCase)
                        && AppIds.Contains(WinRtUtil.GetPackageFamilyName((uint) process.Id)))
                    {
                        AddConnectedClient((uint) process.Id);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
            }
        }

        private static void OnProcessExit(object sender, object e)
        {
            // Rescanning before the count check adds clients started since, so a relaunch does not
            // look like every client exiting.
            FindUwpProcesses();
            lock (Locker)
            {
                ConnectedClients.Remove((Process) sender);
                Logger.Trace(string.Format("{0} exits,connected count:{1}", ((Process) sender).Id,
                    ConnectedClients.Count));
                ((Process) sender).Dispose();
            }

            if (AllClientsExited())
            {
                AllUwpExited?.Invoke(null, null);
                // Idle is fired only when no RPC request is still being counted.
                if (RpcRequestCounter.RequestingCount <= 0)
                {
                    ServiceStateMachine.Instance.Fire(ServiceStateTrigger.Idle);
                }
            }
        }
    }
}
