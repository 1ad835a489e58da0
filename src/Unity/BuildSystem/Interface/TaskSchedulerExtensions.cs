/*
 * Runs a function as a task on a chosen scheduler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.BuildSystem.Interface;

internal static class TaskSchedulerExtensions
{
    public static Task<TResult> Post<TResult>(this TaskScheduler scheduler, Func<TResult> func,
        CancellationToken cancellationToken = default)
    {
        // Continuations of the returned task run asynchronously, not inline on the completing
        // thread.
        return Task.Factory.StartNew(
            func,
            cancellationToken,
            TaskCreationOptions.RunContinuationsAsynchronously,
            scheduler);
    }
}
