namespace Evritra.VantageService.StateMachine
{
    using System;
    using System.Threading;

    internal class RpcRequestCounter : IDisposable
    {
        /// <summary>
        /// Changed only through Interlocked; the zero checks outside this class read it without a
        /// lock.
        /// </summary>
        public static int RequestingCount = 0;

        /// <summary>
        /// A request's start and its trigger, and a request's end with its zero check and trigger,
        /// each run whole, so Idle is never fired after another request has started.
        /// </summary>
        private static readonly object Locker = new object();

        public RpcRequestCounter()
        {
            lock (Locker)
            {
                Interlocked.Add(ref RequestingCount, 1);
                // Fire returns false where HandleRequest is not permitted, for example
                // InUpdateSession, so the state stays as it is.
                ServiceStateMachine.Instance.Fire(ServiceStateTrigger.HandleRequest);
            }
        }

        public void Dispose()
        {
            lock (Locker)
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
}
