using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Bee.BeeDriver2;
using Bee.BinLog;
using Bee.Core;
using Bee.Serialization;
using NiceIO;

// ReSharper disable once CheckNamespace
namespace Bee.BeeDriver
{
    static class BeeDriver_RunBackend
    {
        internal static async Task<(List<NodeFinishedMessage> NodeFinishedMessages, BuildResult BuildResult)> RunBackend(InternalState state,
            NPath newDagJsonFile, Action<NodeFinishedMessage> nodeFinishedCallback, Track mainAsyncTrack)
        {
            using var runBackendSection = mainAsyncTrack.Section("RunBackend");

            // The counter gives each run in the same build state directory its own trace file:
            // backend1.traceevents, backend2.traceevents, and so on.
            state.BackendRunCount += 1;

            // Specify the location of the chrome traceEvents where bee can dump what node's it's been running for the profiler.
            var backendProfilerOutput = state.BuildStateDirectory.Combine($"backend{state.BackendRunCount}.traceevents");
            // The arguments are materialised once, because BackendArgumentsFor is a lazy iterator.
            var backendArguments = BackendArgumentsFor(state, newDagJsonFile, backendProfilerOutput).ToArray();

            using var ipcConnection = state.BuildRequest.SetupIPCFunc();

            var runningBackendProgram = mainAsyncTrack.Section("BackendProgram.Start", () => state.BuildRequest.BackendProgram.Start(
                state.BuildRequest.ProjectRoot,
                backendArguments,
                ipcConnection.EnvironmentVarsForStartingProcess));

            // This is a bit of an ugly hack. We really want to consume the backendprofiler file in the main processes BinLog
            // so we all can have a big happy bee-profiler json file. But the Only way we can find out when it's done is by
            // awaiting the whole BackendProgram's execution, which basically means that we're delaying the processing of the symbol
            // until after this method is done, which is far to late. 
            state.MainProfiler.AddExternalTraceEventsFile(Task.Run(async () =>
            {
                // CancellationToken.None is used so the trace file is always handed to the
                // profiler once the process exits, even if the build was cancelled.
                await runningBackendProgram.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                return backendProfilerOutput.ToString();
            }));

            var writePipeConnectionTask = ipcConnection.WritePipe.WaitForConnectionAsync(state.CancellationToken);
            // The DagReady message is only sent when verification is deferred. Otherwise a
            // completed task stands in so WhenAll still works.
            var writeInputDataTask = state.BuildRequest.DeferDagVerification ? WaitForBuildProgramInputDataBeingWrittenAndSendDagReadyMessageAsync(state, ipcConnection, writePipeConnectionTask) : Task.CompletedTask;
            var readTask = ReadEntireBinlogFromIpcAsync(state, runningBackendProgram, ipcConnection, nodeFinishedCallback, writePipeConnectionTask);

            try
            {
                // Both tasks are awaited together so a fault in either one surfaces here. The read
                // result is taken only after both finish.
                await Task.WhenAll(readTask, writeInputDataTask).ConfigureAwait(false);
            }
            catch (OperationCanceledException e)
            {
                // We can get an OperationCanceledException thrown in certain scenarios, but we want to preserve the
                // "Cancellation in progress" feedback and not spam stack traces to the log until readTask completes.
                state.StatusProvider.GenerateStatusFunc = () => new ActiveBuildStatus("Cancelling", null);
                    
                // Because we were not able to complete the IPC handshake, we need to hard kill the backend process that 
                // it might be sitting and waiting for us, and we can't get information out of it regardless in grace period mode.
                ipcConnection.Dispose();

                // Rethrowing only after the backend has exited ensures the process is gone before
                // the caller goes on. Capture keeps the original stack trace.
                await runningBackendProgram.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                ExceptionDispatchInfo.Capture(e).Throw();
            }

            return await readTask.ConfigureAwait(false);
        }

        // The ProcessRPCRequest must only be called after the initial WritePipe.WaitForConnectionAsync
        // and must be ensured to be completed before the WritePipe is disposed. This is done in ReadEntireBinlogFromIpcAsync.
        private static async Task ProcessRPCRequest(RPCActionMessage msg, BuildRequest.RPCCallback rpcCallback, IPCConnection ipcConnection, Task writePipeConnectionTask, InternalState state)
        {
            // Reply header: opcode byte, then NodeIndex as four big-endian bytes, most significant
            // first. NodeIndex 0x01020304 gives bytes 01 02 03 04. On success this five-byte
            // header is the whole message.
            byte[] buf = new byte[] { (byte)IpcOpcode.RPCResult, (byte)((msg.NodeIndex >> 24) & 0xff), (byte)((msg.NodeIndex >> 16) & 0xff), (byte)((msg.NodeIndex >> 8) & 0xff), (byte)(msg.NodeIndex & 0xff) };
            try
            {
                var objectsFromDisk = ObjectsFromDisk.FromString(msg.Data);
                // The callback runs on the thread pool, so a slow callback never blocks the binlog
                // reader that raised the RPC event.
                await Task.Run(() => rpcCallback.callback(objectsFromDisk.Get(rpcCallback.payloadType))).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                var ex = Encoding.UTF8.GetBytes(e.ToString());
                var len = ex.Length;
                // On failure the index slot holds four 0xFF bytes, and a four-byte big-endian
                // length and the UTF-8 exception text follow. A 300-byte text gives length bytes
                // 00 00 01 2C, so the message is 9 + 300 bytes.
                buf = new byte[]
                {
                    (byte)IpcOpcode.RPCResult,
                    0xff,
                    0xff,
                    0xff,
                    0xff,
                    (byte)((len >> 24) & 0xff),
                    (byte)((len >> 16) & 0xff),
                    (byte)((len >> 8) & 0xff),
                    (byte)(len & 0xff)
                }.Concat(ex).ToArray();
            }
            // since we don't want to put waiting for RPC execution into the main reader loop of the binlog, we post completion back asynchronously.
            await writePipeConnectionTask.ConfigureAwait(false);

            // the following transact is limited to just the simple write operation*, so the callback should never hang, but better safe than sorry.
            // * writes should be reliable since we should be guaranteed that the other side is just reading
            await ipcConnection.WritePipe.WriteAsync(buf, 0, buf.Length, state.CancellationToken).ConfigureAwait(false);
        }
        
        static async Task<(List<NodeFinishedMessage> NodeFinishedMessages, BuildResult BuildResult)> ReadEntireBinlogFromIpcAsync(InternalState state, RunningProgram runningBackendProgram, IPCConnection ipcConnection, Action<NodeFinishedMessage> nodeFinishedCallback, Task writePipeConnectionTask)
        {
            var trackForThisMethod = state.MainProfiler.SetupNewTrack("ReadEntireBinlogFromIpcAsync");

            List<NodeFinishedMessage> nodeFinishedMessages = new List<NodeFinishedMessage>(1024);
            NodeStartedMessage?[] mostRecentNodeStartedMessageByThread = null;
            var statusLock = new object();
            string displayNameOfMostRecentlyStartedNodeWhichHasNotYetFinished = null;

            var binLogReader = new BinLogReader();
            state.StatusProvider.GenerateStatusFunc = () =>
            {
                lock (statusLock)
                {
                    // The display name is computed lazily and cached until the next start or
                    // finish event resets it to null. That keeps the scan over all threads off the
                    // event path.
                    displayNameOfMostRecentlyStartedNodeWhichHasNotYetFinished ??= DisplayNameOfMostRecentlyStartedNodeWhichHasNotYetFinished(mostRecentNodeStartedMessageByThread);

                    return new ActiveBuildStatus(displayNameOfMostRecentlyStartedNodeWhichHasNotYetFinished, // if this needs evaluating once, then cache the results
                        (binLogReader.TotalNodesFinishedToUpToDate, Math.Max(1, binLogReader.TotalNodesQueued)));
                }
            };

            var backendBuildResult = BuildResult.Failed;
            var receivedBuildFinished = false;

            // The per-thread array exists only after BuildStarted. Node events index it by
            // ThreadIndex, so they depend on BuildStarted arriving first and on every ThreadIndex
            // being below HighestThreadId.
            binLogReader.OnBuildStarted += (in BuildStartedMessage msg) => mostRecentNodeStartedMessageByThread = new NodeStartedMessage?[msg.HighestThreadId];

            binLogReader.OnNodeStarted += (in NodeStartedMessage msg) =>
            {
                lock (statusLock)
                {
                    // The same lock as the status function guards the array and the cached name,
                    // because status may be generated on another thread while the reader updates
                    // them.
                    mostRecentNodeStartedMessageByThread[msg.ThreadIndex] = msg;
                    displayNameOfMostRecentlyStartedNodeWhichHasNotYetFinished = null;
                }
            };

            binLogReader.OnNodeFinished += (in NodeFinishedMessage msg) =>
            {
                lock (statusLock)
                {
                    mostRecentNodeStartedMessageByThread[msg.ThreadIndex] = null;
                    displayNameOfMostRecentlyStartedNodeWhichHasNotYetFinished = null;
                }

                if (msg.Node.ProfilerOutput != null)
                    // the BinLogReader is already running async from the looks of it, so let's inject the file asynchronously as it appears
                    state.MainProfiler.AddExternalTraceEventsFile(Task.FromResult(msg.Node.ProfilerOutput));

                nodeFinishedMessages.Add(msg);
                nodeFinishedCallback(msg);
            };

            binLogReader.OnBuildFinished += (in BuildFinishedMessage msg) =>
            {
                receivedBuildFinished = true;
                backendBuildResult = msg.Result;
            };
            var processingRPCRequests = new List<Task>();
            binLogReader.OnRPCAction += (in RPCActionMessage msg) =>
            {
                if (!state.BuildRequest.RPCCallbacks.TryGetValue(msg.Action, out var callback))
                    throw new BeeDriverException($"The backend wanted to execute an RPC action named '{msg.Action}', but no RPC Action with that identifier was registered");
                // Each RPC task is kept so it can be awaited before the read pipe is released. An
                // unregistered action name throws from inside the reader callback and stops the
                // read.
                processingRPCRequests.Add(ProcessRPCRequest(msg, callback, ipcConnection, writePipeConnectionTask, state));
            };

            StringBuilder diagnosticsBuilder = new StringBuilder();

            try
            {
                using (trackForThisMethod.Section("WaitForConnectionAsync"))
                {
                    // If the backend never connects, the catch below collects exit status and
                    // stdout for the error message. Cancellation is not caught here and propagates
                    // as OperationCanceledException.
                    await ipcConnection.ReadPipe.WaitForConnectionAsync(state.CancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception e) when (e is InvalidOperationException || e is IOException)
            {
                var hasExited = runningBackendProgram.HasExited(out var result);

                diagnosticsBuilder.AppendLine("Backend did not connect to IPC");
                diagnosticsBuilder.AppendLine($"Backend.HasExited: {hasExited}");
                if (hasExited)
                {
                    diagnosticsBuilder.AppendLine($"Backend.ExitCode: {result.ExitCode}");
                    diagnosticsBuilder.AppendLine($"Backend stdout: {result.Output}");
                }
                diagnosticsBuilder.AppendLine($"Exception: {e}");
                throw new BeeDriverException(diagnosticsBuilder.ToString());
            }
            bool cancelled = false;
            Exception pipeException = null;
            try
            {
                using (trackForThisMethod.Section("UpdateFromStreamAsync"))
                {
                    cancelled = await binLogReader.ReadStreamUntilEndAsync(ipcConnection.ReadPipe.ReadAsync, sectionName => trackForThisMethod.Section(sectionName), state.CancellationToken).ConfigureAwait(false);
                    // processing for all pending rpc requests must be flushed before the ipc read-channel is closed.
                    // otherwise we might close the write channel too early, and the last rpc result messages doesn't have the chance to be sent.
                    await Task.WhenAll(processingRPCRequests).ConfigureAwait(false);
                }
            }
            catch (Exception e) when (e is InvalidOperationException || e is IOException)
            {
                pipeException = e;
            }

            // A received BuildFinishedMessage wins over both a pipe exception and cancellation;
            // the stored result is returned as is.
            if (receivedBuildFinished)
                return (nodeFinishedMessages, backendBuildResult);

            if (cancelled)
                diagnosticsBuilder.AppendLine("Request cancelled while reading the binlog.");
            else
                diagnosticsBuilder.AppendLine("Read the full binlog without getting a BuildFinishedMessage.");

            // If the process is still running there is no exit code or output to report, so the
            // message says so and the error is thrown straight away.
            var backendHasExited = runningBackendProgram.HasExited(out var programResult);
            if (!backendHasExited)
            {
                diagnosticsBuilder.AppendLine("The backend process appears to still be running.");
                if (pipeException != null)
                {
                    diagnosticsBuilder.AppendLine("Caught exception:");
                    diagnosticsBuilder.AppendLine(pipeException.Message);
                }
                throw new BeeDriverException(diagnosticsBuilder.ToString());
            }

            // Exit code 4 together with a cancelled read is the only way a missing
            // BuildFinishedMessage gives Incomplete rather than an exception. The returned node
            // list is empty even if nodes finished earlier.
            if (cancelled && programResult.ExitCode == 4)
            {
                // If Bee's build was canceled but it could exit gracefully, then Bee chooses to do so.
                // In that case, don't throw an exception, but return an empty list of
                // finished nodes and a BuildResult of Incomplete

                return (new List<NodeFinishedMessage>(), BuildResult.Incomplete);
            }

            diagnosticsBuilder.AppendLine($"Backend did not emit BuildFinishedMessage. stdout was: {programResult.Output} exitcode was: {programResult.ExitCode}");
            if (pipeException != null)
            {
                diagnosticsBuilder.AppendLine("Caught exception:");
                diagnosticsBuilder.AppendLine(pipeException.Message);
            }
            throw new BeeDriverException(diagnosticsBuilder.ToString());
        }

        static async Task WaitForBuildProgramInputDataBeingWrittenAndSendDagReadyMessageAsync(InternalState state, IPCConnection ipcConnection, Task writePipeConnectionTask)
        {
            var trackForThisMethod = state.MainProfiler.SetupNewTrack("WaitForBuildProgramInputDataBeingWrittenAndSendDagReadyMessageAsync");

            try
            {
                using (trackForThisMethod.Section("await writeBuildProgramInputDataTask"))
                    await state.WriteDataForBuildProgramTask.ConfigureAwait(false);

                using (trackForThisMethod.Section("WritePipe.WaitConnectionAsync"))
                    await writePipeConnectionTask.ConfigureAwait(false);

                using (trackForThisMethod.Section("WriteDagReadyMessage"))
                    await ipcConnection.WritePipe.WriteAsync(new[] { (byte)IpcOpcode.DagReady }, 0, 1, state.CancellationToken).ConfigureAwait(false);
            }
            catch (Exception e) when (e is InvalidOperationException || e is IOException)
            {
                // ignore. ReadAsync operation will fail and already knows how to detect program exit.
            }
        }

        private static string DisplayNameOfMostRecentlyStartedNodeWhichHasNotYetFinished(NodeStartedMessage?[] mostRecentNodeStartedMessageByThread)
        {
            // Returns the started-but-unfinished node with the highest StartIndex across all
            // threads. If no node is running, or the array is still null before BuildStarted, the
            // result is "Running Backend".
            var lastNodeStartedMessage = mostRecentNodeStartedMessageByThread?.Where(m => m.HasValue).OrderByDescending(m => m.Value.StartIndex).FirstOrDefault();
            return lastNodeStartedMessage?.Node.DisplayName ?? "Running Backend";
        }
        
        static IEnumerable<string> BackendArgumentsFor(InternalState state, NPath dagFileJson = null, NPath profilePath = null)
        {
            // "--ipc" is always the first argument and the target, when given, is always the last.
            // The DAG file uses forward slashes, while the JSON DAG path uses native slashes.
            yield return "--ipc";

            var buildRequest = state.BuildRequest;

            if (buildRequest.DeferDagVerification)
                yield return "--defer-dag-verification";

            yield return "--dagfile=" + state.DagFile.InQuotes(SlashMode.Forward);

            if (buildRequest.ContinueBuildingAfterFirstFailure)
                yield return "--continue-on-failure";

            if (dagFileJson != null)
                yield return "--dagfilejson=" + dagFileJson.InQuotes(SlashMode.Native);

            if (profilePath != null)
                yield return "--profile=" + profilePath.InQuotes(SlashMode.Forward);

            if (buildRequest.Target != null)
                yield return buildRequest.Target;
        }
    }
}
