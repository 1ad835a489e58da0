/*
 * Lets a caller stop waiting on a task when a token is cancelled, without stopping the task
 * itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Bee.BeeDriver
{
    public static class TaskExtensions
    {
        //extension method that allows us to link a cancellationtoken to a task.
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            // When the token cancels, the registration completes tcs. If the token is already
            // cancelled, the callback runs immediately during Register.
            using (cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
            {
                // If the cancellation task wins the race, OperationCanceledException is thrown
                // while the original task keeps running unobserved.
                if (task != await Task.WhenAny(task, tcs.Task).ConfigureAwait(false))
                    throw new OperationCanceledException(cancellationToken);
            }
            // Awaiting the completed task returns its result or rethrows its exception.
            return await task.ConfigureAwait(false);
        }    
    }
}
