/*
 * Wraps an action so that disposing the wrapper runs it.
 */
using System;
using System.Threading;

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// Runs the action once, when disposed.
    /// </summary>
    public sealed class DisposeAction : IDisposable
    {
        private Action _action;

        public DisposeAction(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            // Swapping the action for null atomically means only the first Dispose call runs it,
            // even when calls race; a null action does nothing.
            Interlocked.Exchange(ref _action, null)?.Invoke();
        }
    }
}
