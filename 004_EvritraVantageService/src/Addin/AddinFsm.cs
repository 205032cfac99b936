/*
 * Tracks the lifecycle of one add-in host with a Stateless state machine that has four states:
 * Running, Idle, LongLiving and Terminating. Idle hosts are queued in one static list shared by
 * all instances, oldest first, and its size is capped by a quota. When the list is full, the
 * oldest host is sent Terminate to make room. Entering Terminating raises the Terminating event.
 * Every trigger goes through Fire under a per-instance write lock, and a trigger the current state
 * does not permit is ignored. The constructor subscribes to the all-UWP-exited event, and Dispose
 * unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.ConfigService;
using Evritra.VantageService.Utilities;
using Stateless;
using static Evritra.VantageService.Addin.AddinFsm.AddinState;
using static Evritra.VantageService.Addin.AddinFsm.AddinStateTriggers;

namespace Evritra.VantageService.Addin
{
    internal class AddinFsm : IDisposable
    {
        private readonly StateMachine<AddinState, AddinStateTriggers> _fsm =
            new StateMachine<AddinState, AddinStateTriggers>(Running);

        /// <summary>
        /// Recursion is needed because Idle's OnEntry can call Fire(Terminate) while the outer Fire
        /// still holds this write lock on the same thread. A non-recursive lock would throw on that
        /// nested enter.
        /// </summary>
        private readonly ReaderWriterLockSlim _readerWriterLockSlim =
            new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Guarded by IdleFsmLock. The first node is the host that has been idle longest and is
        /// evicted first.
        /// </summary>
        private static readonly LinkedList<AddinFsm> IdleFsm = new LinkedList<AddinFsm>();

        /// <summary>
        /// Read once for the process. It falls back to 5 when the cloud config has no lifecycle
        /// settings.
        /// </summary>
        private static uint IdleQuota { get; } = GetAddinIdleQuota();
        private static readonly object IdleFsmLock = new object();
        
        public AddinFsm()
        {
            _fsm.Configure(Running)
                .Permit(AddinStateTriggers.Idle, AddinState.Idle)
                .Permit(AddinStateTriggers.KeepAlive, LongLiving);

            _fsm.Configure(AddinState.Idle)
                .OnEntry(() =>
                {
                    if (UwpClientHelper.AllClientsExited())
                    {
                        // When no UWP client remains, the host skips the queue and terminates at
                        // once.
                        Fire(Terminate);
                    }
                    else
                    {
                        AddToIdleFsm(this);
                    }
                })
                .OnExit(() => { RemoveFromIdleFsm(this); })
                .Permit(Shoot, AddinState.Running)
                .Permit(Terminate, AddinState.Terminating)
                .Permit(AddinStateTriggers.KeepAlive, AddinState.LongLiving);

            // LongLiving leaves only through CancelAlive. Idle, Shoot and Terminate are ignored
            // here, so a kept-alive host is neither queued, evicted nor ended by the UWP-exit
            // event.
            _fsm.Configure(LongLiving)
                .Permit(AddinStateTriggers.CancelAlive, Running);

            // Terminating has no outgoing transitions, so every later trigger is ignored.
            _fsm.Configure(AddinState.Terminating)
                .OnEntry((() => Terminating?.Invoke(null, null)));

            UwpClientHelper.AllUwpExited += OnUwpQuit;
        }

        private static void AddToIdleFsm(AddinFsm addinFsm)
        {
            Task.Run(() =>
            {
                try
                {
                    lock (IdleFsmLock)
                    {
                        // A host that left Idle before this ran is not queued, since its removal
                        // may already have run. The read lock waits for a transition in progress.
                        addinFsm._readerWriterLockSlim.EnterReadLock();
                        using (new DisposeAction(() => addinFsm._readerWriterLockSlim.ExitReadLock()))
                        {
                            if (!addinFsm._fsm.IsInState(AddinState.Idle))
                            {
                                return;
                            }
                        }

                        // Example: with a quota of 5 and five hosts queued, the sixth evicts the
                        // first and is appended at the end, so the count stays at 5.
                        if (IdleFsm.Count >= IdleQuota)
                        {
                            var first = IdleFsm.First.Value;
                            IdleFsm.RemoveFirst();
                            // Firing on a separate task keeps the evicted host's write lock from
                            // being taken while IdleFsmLock is held. That host's exit from Idle
                            // then queues its own removal, which is harmless because it is already
                            // unlinked.
                            Task.Run(() => { TerminateFsm(first); });
                        }

                        IdleFsm.AddLast(addinFsm);
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            });
        }

        /// <summary>
        /// Runs on a pool task, so failures are only logged.
        /// </summary>
        private static void TerminateFsm(AddinFsm first)
        {
            try
            {
                first.Fire(Terminate);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        private static uint GetAddinIdleQuota()
        {
            return VantageConfigService.Instance.CloudConfig.AddinLifecycleSettings?.IdleQuotaSettings ?? 5;
        }

        /// <summary>
        /// Raised with a null sender and null arguments each time Terminating is entered.
        /// </summary>
        public event EventHandler Terminating;

        /// <summary>
        /// Also queued, so an add and a remove for the same instance may run in either order; an
        /// add that comes last finds the host no longer idle.
        /// </summary>
        private static void RemoveFromIdleFsm(AddinFsm addinFsm)
        {
            Task.Run(() =>
            {
                try
                {
                    lock (IdleFsmLock)
                    {
                        // Removing a host that is not in the list does nothing.
                        IdleFsm.Remove(addinFsm);
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            });
        }

        public bool IsTerminating
        {
            get
            {
                // The read lock waits for any transition in progress, so a half-finished Fire is
                // never observed.
                _readerWriterLockSlim.EnterReadLock();
                using (new DisposeAction(() => _readerWriterLockSlim.ExitReadLock()))
                {
                    return _fsm.IsInState(AddinState.Terminating);
                }
            }
        }

        public void SetIdle()
        {
            // Only Running permits Idle. The call is ignored in every other state.
            Fire(AddinStateTriggers.Idle);
        }

        public void KeepAlive()
        {
            Fire(AddinStateTriggers.KeepAlive);
        }

        public void CancelAlive()
        {
            Fire(AddinStateTriggers.CancelAlive);
        }
        
        public void SetBusy()
        {
            // Shoot is permitted only from Idle. It moves the host back to Running, and leaving
            // Idle queues its removal from the idle list.
            Fire(Shoot);
        }

        /// <summary>
        /// Fires no trigger and leaves the lock undisposed. Unsubscribing stops the static UWP
        /// event from keeping this instance reachable or terminating it later.
        /// </summary>
        public void Dispose()
        {
            RemoveFromIdleFsm(this);
            UwpClientHelper.AllUwpExited -= OnUwpQuit;
        }

        private void Fire(AddinStateTriggers trigger)
        {
            _readerWriterLockSlim.EnterWriteLock();
            using (new DisposeAction(() => _readerWriterLockSlim.ExitWriteLock()))
            {
                // Checking CanFire turns a trigger the state does not permit into a no-op.
                // Otherwise Stateless would throw.
                if (_fsm.CanFire(trigger))
                    _fsm.Fire(trigger);
            }
        }

        private void OnUwpQuit(object sender, EventArgs e)
        {
            // Takes effect only in Idle, because Terminate is permitted from no other state.
            Fire(Terminate);
        }

        internal enum AddinState
        {
            Running,
            Idle,
            Terminating,
            LongLiving
        }

        internal enum AddinStateTriggers
        {
            Idle,
            Shoot,
            Terminate,
            KeepAlive,
            CancelAlive,
        }
    }
}
