namespace Evritra.VantageService.StateMachine
{
    using System;
    using System.Threading;

    internal class RpcRequestCounter : IDisposable
    {
        /// <summary>
        /// Changed only through Interlocked; the zero checks read it without a lock.
        /// </summary>
        public static int RequestingCount = 0;

        public RpcRequestCounter()
        {
            Interlocked.Add(ref RequestingCount, 1);
            // Fire returns false where HandleRequest is not permitted, for example
            // InUpdateSession, so the state stays as it is.
            ServiceStateMachine.Instance.Fire(ServiceStateTrigger.HandleRequest);
        }

        public void Dispose()
        {
            Interlocked.Add(ref RequestingCount, -1);

            // Idle only when no requests are in flight and no UWP clients remain. In
            // WaitingMaintain, Idle moves on to Maintaining.
            if (UwpClientHelper.AllClientsExited() && RequestingCount == 0)
            {
                ServiceStateMachine.Instance.Fire(ServiceStateTrigger.Idle);
            }
        }
    }
}
