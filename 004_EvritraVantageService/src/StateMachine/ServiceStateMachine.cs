/*
 * Wraps a Stateless machine that tracks the service lifecycle (Init, Idle, Busy, InUpdateSession,
 * WaitingMaintain, Maintaining, Stopping) behind one lazily created process-wide instance. Every
 * read of State and every Fire goes through one reader-writer lock. Fire checks CanFire first, so
 * a trigger the current state does not permit is dropped and reported as false instead of
 * throwing. Entry actions on Busy and WaitingMaintain re-check the request counter and client list
 * and fire Idle themselves, which catches up on an Idle that was dropped earlier. Leaving Init
 * raises Activated and entering Maintaining raises MaintainState.
 */
namespace Evritra.VantageService.StateMachine
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    using Vanara.PInvoke;

    using Stateless;

    using Evritra.VantageService.Utilities;
    using System.Threading.Tasks;

    internal class ServiceStateMachine : IDisposable
    {
        /// <summary>
        /// Recursion support is required because entry actions run inside Fire while the write lock
        /// is held, and they call Instance.Fire again on the same thread, which re-enters the write
        /// lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _readerWriterLockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private readonly StateMachine<ServiceState, ServiceStateTrigger> _serviceStateMachine;

        public event EventHandler Activated;
        public event EventHandler MaintainState;

        private ServiceStateMachine()
        {
            // Starts in Init. Triggers a state does not permit are filtered out by Fire: for
            // example, HandleRequest while Busy or Stop while InUpdateSession returns false and
            // leaves the state as it is. Stopping permits nothing, so it is final.
            this._serviceStateMachine = new StateMachine<ServiceState, ServiceStateTrigger>(ServiceState.Init);

            // Stopping
            this._serviceStateMachine.Configure(ServiceState.Stopping);

            // Init
            this._serviceStateMachine.Configure(ServiceState.Init)
                                    .OnExit(this.OnActivated)
                                    .Permit(ServiceStateTrigger.HandleRequest, ServiceState.Busy)
                                    .Permit(ServiceStateTrigger.Stop, ServiceState.Stopping);


            // Idle
            this._serviceStateMachine.Configure(ServiceState.Idle)
                .OnEntry(() => Kernel32.EmptyWorkingSet((HPROCESS)Process.GetCurrentProcess().Handle))
                .Permit(ServiceStateTrigger.HandleRequest, ServiceState.Busy)
                .Permit(ServiceStateTrigger.DetectUpdate, ServiceState.InUpdateSession)
                .Permit(ServiceStateTrigger.Stop, ServiceState.Stopping);

            // Busy
            this._serviceStateMachine.Configure(ServiceState.Busy)
                .Permit(ServiceStateTrigger.Idle, ServiceState.Idle)
                .Permit(ServiceStateTrigger.DetectUpdate, ServiceState.InUpdateSession)
                .Permit(ServiceStateTrigger.Stop, ServiceState.Stopping)
                .OnEntry(OnBusy);

            // InUpdateSession
            this._serviceStateMachine.Configure(ServiceState.InUpdateSession)
                .Permit(ServiceStateTrigger.Maintain, ServiceState.WaitingMaintain)
                .Permit(ServiceStateTrigger.NoUpdates, ServiceState.Busy);

            // WaitingMaintain
            this._serviceStateMachine.Configure(ServiceState.WaitingMaintain)
                .Permit(ServiceStateTrigger.Idle, ServiceState.Maintaining)
                .Permit(ServiceStateTrigger.Stop, ServiceState.Maintaining)
                .OnEntry(OnWaitingMaintain);

            // Maintaining
            this._serviceStateMachine.Configure(ServiceState.Maintaining)
                .Permit(ServiceStateTrigger.Stop, ServiceState.Stopping)
                .OnEntry(this.OnMaintainState);
        }

        public static ServiceStateMachine Instance => InstanceLazy.Value;

        public ServiceState State
        {
            get
            {
                this._readerWriterLockSlim.EnterReadLock();

                using (new DisposeAction(() => this._readerWriterLockSlim.ExitReadLock()))
                {
                    return this._serviceStateMachine.State;
                }
            }
        }

        /// <summary>
        /// Returns true only when the trigger was permitted and fired. The CanFire check and the
        /// Fire run under the same write lock, so no other thread can change the state between
        /// them.
        /// </summary>
        public bool Fire(ServiceStateTrigger trigger)
        {
            this._readerWriterLockSlim.EnterWriteLock();

            using (new DisposeAction(() => this._readerWriterLockSlim.ExitWriteLock()))
            {
                if (!this._serviceStateMachine.CanFire(trigger))
                {
                    return false;
                }

                this._serviceStateMachine.Fire(trigger);
                return true;
            }
        }

        public void Dispose()
        {
            this._readerWriterLockSlim.Dispose();
        }

        protected virtual void OnMaintainState()
        {
            // Handlers run on a thread-pool thread, so they do not run under the write lock, and
            // Fire returns without waiting for them.
            Task.Run(() => this.MaintainState?.Invoke(this, EventArgs.Empty));
        }

        private static readonly Lazy<ServiceStateMachine> InstanceLazy = new Lazy<ServiceStateMachine>(() => new ServiceStateMachine());

        private void OnActivated()
        {
            Task.Run(() => this.Activated?.Invoke(this, EventArgs.Empty));
        }

        private void OnWaitingMaintain()
        {
            // If no request is running and all clients have exited when maintenance is requested,
            // Idle moves straight on to Maintaining. Otherwise the Idle fired when the last
            // request ends does it later.
            if ((RpcRequestCounter.RequestingCount == 0) && UwpClientHelper.AllClientsExited())
            {
                Instance.Fire(ServiceStateTrigger.Idle);
            }
        }

        private void OnBusy(StateMachine<ServiceState, ServiceStateTrigger>.Transition transition)
        {
            // Only a return from InUpdateSession needs this check. An Idle fired by a finishing
            // request while in InUpdateSession is not permitted there and is lost, so the machine
            // catches up now if nothing is running and all clients have exited.
            if (transition.Source == ServiceState.InUpdateSession)
            {
                if ((RpcRequestCounter.RequestingCount == 0) && UwpClientHelper.AllClientsExited())
                {
                    Instance.Fire(ServiceStateTrigger.Idle);
                }
            }
        }
    }
}
