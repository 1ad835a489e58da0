using System;
using System.Threading;

namespace Bee.BeeDriver
{
    // The synchronization context of the main thread may allow async methods to resume on that thread. This would cause a deadlock, because the main thread is blocked on IPC communication.
    // This class is used wherever the wait handles for IPC would be used, like a Thread.Join or Task.Wait
    class TemporarilyBlockAllSchedulingToSynchronizationContext : SynchronizationContext, IDisposable
    {
        readonly SynchronizationContext _previous;
        readonly string _message;

        /// <summary>
        /// Any attempt to schedule onto this context throws with the given message, so no work is
        /// queued for the blocked thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            Throw();
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            Throw();
        }

        void Throw()
        {
            throw new NotSupportedException(_message);
        }

        public TemporarilyBlockAllSchedulingToSynchronizationContext(string message)
        {
            // The previous context is captured before installing this one so Dispose can restore
            // it. Nested instances must be disposed in reverse order.
            _previous = Current;
            SetSynchronizationContext(this);
            _message = message;
        }

        public void Dispose()
        {
            // SetSynchronizationContext is per thread, so this must run on the constructing
            // thread.
            SetSynchronizationContext(_previous);
        }
    }
}
