/*
 * Source-file updaters inspect a finished node's message and the build program's data, then
 * asynchronously return Results. A Results holds replacement files and messages. A result handler
 * then applies the produced updates and returns a bool. If it was asked to capture the
 * synchronization context, that work is posted to the context current at its construction.
 * Otherwise it runs on the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Bee.BinLog;
using Bee.Serialization;
using Unity.BuildSystem.Interface;

namespace Bee.BeeDriver
{
    public abstract class SourceFileUpdaterBase
    {
        public class Results
        {
            public Update[] ProducedUpdates;
            public BeeDriverResult.Message[] Messages;

            /// <summary>
            /// One shared instance whose arrays are empty rather than null.
            /// </summary>
            public static Results Empty { get; } = new Results()
            {
                ProducedUpdates = Array.Empty<Update>(),
                Messages = Array.Empty<BeeDriverResult.Message>()
            };
        }
        
        public class Update
        {
            public string originalFileWithError;
            public string tempFileWithNewContents;
        }
        
        public abstract Task<Results> StartIfYouCanFixProblemsInTheseMessages(in NodeFinishedMessage nodeFinishedMessage, ObjectsFromDisk dataFromBuildProgram, CancellationToken cancellationToken);
    }

    public abstract class SourceFileUpdatersResultHandler
    {
        readonly TaskScheduler _taskScheduler;

        protected SourceFileUpdatersResultHandler(bool captureSynchronizationContext)
        {
            if (captureSynchronizationContext)
            {
                // TaskScheduler.FromCurrentSynchronizationContext throws InvalidOperationException
                // when no context is current. Such a handler must therefore be constructed on a
                // thread that has one.
                _taskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            }
        }

        /// <summary>
        /// Without a scheduler, ProcessUpdaterResults runs synchronously before Task.FromResult.
        /// Any exception it throws then surfaces directly instead of in the task, and the token is
        /// ignored.
        /// </summary>
        internal Task<bool> ProcessUpdaterResultsAsync(SourceFileUpdaterBase.Update[] producedUpdates, CancellationToken cancellationToken = default) =>
            _taskScheduler != null
                ? _taskScheduler.Post(() => ProcessUpdaterResults(producedUpdates), cancellationToken)
                : Task.FromResult(ProcessUpdaterResults(producedUpdates));

        protected abstract bool ProcessUpdaterResults(SourceFileUpdaterBase.Update[] producedUpdates);
    }
}
