using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Evritra.VantageService.Utilities.CollectionUtil
{
    /// <summary>
    /// A queue whose reader waits for items; disposing it ends every wait.
    /// </summary>
    public sealed class EventDrivenQueue<T> : IDisposable
    {
        private readonly BlockingCollection<T> _items = new BlockingCollection<T>();
        private readonly CancellationTokenSource _disposed = new CancellationTokenSource();

        public void Enqueue(T item)
        {
            if (!_disposed.IsCancellationRequested)
            {
                _items.Add(item);
            }
        }

        /// <summary>
        /// Waits for the next item, calling onTimeout after each timeoutMs without one; false once
        /// the queue is disposed.
        /// </summary>
        public bool TryDequeue(out T item, Action onTimeout, int timeoutMs)
        {
            while (true)
            {
                try
                {
                    if (_items.TryTake(out item, timeoutMs, _disposed.Token))
                    {
                        return true;
                    }
                }
                catch (OperationCanceledException)
                {
                    item = default(T);
                    return false;
                }
                onTimeout?.Invoke();
            }
        }

        public void Dispose()
        {
            _disposed.Cancel();
        }
    }
}
