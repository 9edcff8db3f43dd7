/*
 * Runs a wrapped action on Dispose; Interlocked.Exchange clears the field atomically, so repeated
 * or concurrent Dispose calls run the action at most once, and Empty does nothing.
 */
using System;
using System.Threading;

namespace BribeVik.Framework.Domain.Uow
{
    public class DisposeAction : IDisposable
    {
        /// <summary>
        /// Empty action.
        /// </summary>
        public static readonly DisposeAction Empty = new DisposeAction(null);

        private System.Action _action;

        public DisposeAction(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _action, null)?.Invoke();
        }
    }
}
